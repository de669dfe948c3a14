/*
 * Points a late-bound voice at the output that FindOutput matches to the Windows default render
 * device name, falling back to FindPhysicalOutput, and records the chosen description in
 * _selectedOutput.
 */
using System;

namespace Ralvedor.UI.Next.Services;

internal static partial class SpeechService
{
    private static void SelectAudioOutput(dynamic voice)
    {
        try
        {
            dynamic outputs = voice.GetAudioOutputs();
            int count = (int)outputs.Count;
            // With no outputs listed, only the label is set and the voice keeps its current
            // output.
            if (count <= 0)
            {
                _selectedOutput = "predeterminada";
                return;
            }

            string wanted = DefaultAudioDevice.RenderDeviceName();
            int chosen = FindOutput(outputs, count, wanted);
            if (chosen < 0)
                chosen = FindPhysicalOutput(outputs, count);

            // If neither search matches, the first output's description is recorded but
            // voice.AudioOutput is left unchanged.
            if (chosen < 0)
            {
                _selectedOutput = Description(outputs.Item(0));
                return;
            }

            voice.AudioOutput = outputs.Item(chosen);
            _selectedOutput = Description(outputs.Item(chosen));
            Log($"salida de voz: {_selectedOutput} (Windows: {wanted ?? "desconocido"})");
        }
        catch (Exception ex)
        {
            // Errors from any late-bound call end here, so the exception does not reach the
            // caller.
            _selectedOutput = "predeterminada";
            Log("no se pudo fijar la salida de voz: " + ex.Message);
        }
    }
}
