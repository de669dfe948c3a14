/*
 * A clickable control that shows an explanation window: on click it passes its Subject and
 * SpokenText to HelpTexts.Resolve and shows the result, owned by the window that contains the
 * control.
 */
using System.Windows.Controls;
using System.Windows;
using Ralvedor.UI.Next.Services;

namespace Ralvedor.UI.Next.Controls;

public partial class SpeakButton : UserControl
{
    public static readonly DependencyProperty SpokenTextProperty = DependencyProperty.Register(
        nameof(SpokenText), typeof(string), typeof(SpeakButton), new PropertyMetadata(string.Empty));

    /// <summary>
    /// Subject defaults to "Explicación" and is used twice: for the text lookup and as the subject
    /// of the shown window.
    /// </summary>
    public static readonly DependencyProperty SubjectProperty = DependencyProperty.Register(
        nameof(Subject), typeof(string), typeof(SpeakButton), new PropertyMetadata("Explicación"));

    public SpeakButton()
    {
        InitializeComponent();
    }

    public string SpokenText
    {
        get => (string)GetValue(SpokenTextProperty);
        set => SetValue(SpokenTextProperty, value);
    }

    public string Subject
    {
        get => (string)GetValue(SubjectProperty);
        set => SetValue(SubjectProperty, value);
    }

    private void Speak_Click(object sender, RoutedEventArgs e)
    {
        // The click is marked handled so it does not bubble up to parent elements.
        e.Handled = true;

        var text = HelpTexts.Resolve(Subject, SpokenText);

        if (string.IsNullOrWhiteSpace(text))
        {
            // A blank resolved text means no window is opened.
            return;
        }

        ExplainWindow.ShowExplanation(Subject, text, Window.GetWindow(this));
    }
}
