/*
 * Dialog abstraction: ConfirmAsync returns a bool answer, while NotifyAsync returns no result.
 */
using System.Threading.Tasks;

namespace Ralvedor.UI.Next.Services;

public interface IDialogHost
{
    Task<bool> ConfirmAsync(ConfirmRequest request);
    Task NotifyAsync(ConfirmRequest request);
}
