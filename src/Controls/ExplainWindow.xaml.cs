/*
 * Shows one explanation panel at a time, with a title, a body text and a player that reads the
 * text aloud. ShowExplanation closes any panel already open and stores the new one in a static
 * slot, which the Closed handler clears again. The first Play turns the body text into a WAV file
 * through SpeechService, and later presses reuse that file. Four flags track the player's state,
 * and UpdateControls works out from them which buttons are enabled. Closing the window stops the
 * player and discards the WAV file.
 */
using Ralvedor.UI.Next.Services;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media;

namespace Ralvedor.UI.Next.Controls;

public partial class ExplainWindow : Window
{
    /// <summary>
    /// The Closed handler clears this only while it still points to its own window, so closing an
    /// old panel never drops a newer one.
    /// </summary>
    private static ExplainWindow? _current;
    private readonly MediaPlayer _player = new();
    private string? _wavPath;
    /// <summary>
    /// Set once a WAV file is open in the player, and cleared only by ReleaseAudio.
    /// </summary>
    private bool _prepared;
    private bool _playing;
    private bool _paused;
    /// <summary>
    /// Set when playback reaches the end, so the next Play rewinds before it starts.
    /// </summary>
    private bool _finished;

    public ExplainWindow(string title, string text)
    {
        InitializeComponent();
        TitleText.Text = string.IsNullOrWhiteSpace(title) ? "Explicación" : title;
        BodyText.Text = text;

        // _prepared stays true, so a replay reuses the same file without building it again.
        _player.MediaEnded += (_, _) =>
        {
            _playing = false;
            _paused = false;
            _finished = true;
            UpdateControls();
        };
        // The file stays prepared, so the next Play retries it without building it again.
        _player.MediaFailed += (_, args) =>
        {
            _playing = false;
            _paused = false;
            UpdateControls();
            ShowNote("No se pudo reproducir la voz: " + (args.ErrorException?.Message ?? "error de audio"), muted: false);
        };

        Closed += (_, _) =>
        {
            ReleaseAudio();
            // Cerrar el diálogo también libera la referencia de “única instancia”.
            if (ReferenceEquals(_current, this))
            {
                _current = null;
            }
        };
    }

    /// <summary>
    /// Abre el panel de explicación. Reutiliza un mismo panel: si ya hay uno
    /// abierto lo cierra y abre el nuevo en su lugar.
    /// </summary>
    public static void ShowExplanation(string title, string text, Window? owner)
    {
        // Closing the old panel runs its Closed handler, which releases its audio and clears
        // _current before the new panel is stored.
        _current?.Close();

        var dialog = new ExplainWindow(title, text);
        // Mantenerla por encima de la ventana que la abrió.
        if (owner is not null && !ReferenceEquals(owner, dialog))
            dialog.Owner = owner;
        _current = dialog;
        // La ventana también pasa por el motor de traducción global.
        TranslationService.Attach(dialog);
        dialog.Show();
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // Fast path for a file that is already prepared: it either resumes from a pause or starts
        // over after the end.
        if (_prepared && _wavPath is not null)
        {
            if (_finished)
            {
                // After MediaEnded the position sits at the end, so it is reset to zero. A paused
                // file keeps its position and resumes where it stopped.
                _player.Position = TimeSpan.Zero;
                _finished = false;
            }

            _player.Play();
            _playing = true;
            _paused = false;
            HideNote();
            UpdateControls();
            return;
        }

        // Builds the file in the current translation language. The enable-sound button appears
        // only when the failure came from muted output.
        if (!SpeechService.TryPrepareWav(BodyText.Text, out var wavPath, out var failure, TranslationService.CurrentLanguage))
        {
            ShowNote(failure, SpeechService.LastFailureWasMuted);
            return;
        }

        _wavPath = wavPath;
        _prepared = true;
        _finished = false;
        _player.Open(new Uri(wavPath));
        _player.Play();
        _playing = true;
        _paused = false;
        HideNote();
        UpdateControls();

        // Fire-and-forget: playback does not wait for the translated note.
        if (SpeechService.LastVoiceWasFallback)
            _ = ShowVoiceFallbackNoteAsync();
    }

    private async Task ShowVoiceFallbackNoteAsync()
    {
        // The window may already be closed when this runs.
        if (!IsVisible) return;

        var voice = string.IsNullOrWhiteSpace(SpeechService.ActiveVoiceName)
            ? "Windows"
            : SpeechService.ActiveVoiceName;

        string text;
        try
        {
            text = await TranslationService.TranslateTextAsync(
                "No hay voz instalada para este idioma.");
        }
        catch
        {
            // If translation fails, the note is shown in the untranslated text.
            text = "No hay voz instalada para este idioma.";
        }

        // La ventana pudo cerrarse mientras se traducía.
        if (IsVisible)
            ShowNote(text + " (" + voice + ")", muted: false);
    }

    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        // Pause only makes sense while audio is playing.
        if (!_prepared || !_playing) return;
        _player.Pause();
        _playing = false;
        _paused = true;
        UpdateControls();
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        if (!_prepared) return;
        _player.Stop();
        // Rewinds the player so that the next Play starts from the beginning.
        _player.Position = TimeSpan.Zero;
        _playing = false;
        _paused = false;
        _finished = false;
        UpdateControls();
    }

    private void EnableSound_Click(object sender, RoutedEventArgs e)
    {
        if (!SpeechService.EnableDefaultSound(out var failure))
        {
            ShowNote(failure, muted: false);
            return;
        }

        EnableSoundButton.Visibility = Visibility.Collapsed;
        HideNote();
        // Retries playback right away once sound has been enabled.
        Play_Click(sender, e);
    }

    private void UpdateControls()
    {
        // For example, Play is disabled while audio is playing, and enabled again once it is
        // paused, stopped or finished.
        PlayButton.IsEnabled = !_prepared || !_playing || _paused;
        PauseButton.IsEnabled = _playing && !_paused;
        // Stop needs a prepared file that is playing, paused or finished.
        StopButton.IsEnabled = _prepared && (_playing || _paused || _finished);
    }

    private void ShowNote(string text, bool muted)
    {
        PlaybackNote.Text = text;
        EnableSoundButton.Visibility = muted ? Visibility.Visible : Visibility.Collapsed;
        PlaybackBar.Visibility = Visibility.Visible;
    }

    private void HideNote()
    {
        PlaybackBar.Visibility = Visibility.Collapsed;
        EnableSoundButton.Visibility = Visibility.Collapsed;
    }

    private void ReleaseAudio()
    {
        try
        {
            // The player is closed before DiscardWav so that it no longer holds the file.
            _player.Stop();
            _player.Close();
        }
        catch
        {
            // Liberar el archivo no debe romper el cierre del diálogo.
        }

        SpeechService.DiscardWav(_wavPath);
        _wavPath = null;
        _prepared = false;
        _playing = false;
        _paused = false;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        try { DragMove(); } catch (InvalidOperationException) { /* se soltó fuera */ }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
