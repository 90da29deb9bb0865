// Stand-in for the Windows speech engine (System.Speech), which Mono does not have:
// instead of speaking, it writes each text to standard output as "[speech] <text>".
using System;

namespace System.Speech.Synthesis
{
    public class Prompt
    {
    }

    public sealed class SpeechSynthesizer
    {
        public Prompt SpeakAsync(string textToSpeak)
        {
            Console.WriteLine($"[speech] {textToSpeak}");
            return new Prompt();
        }
    }
}
