// The host's terminal (part of stubs/Host, not CharitySync code): one queue of typed lines serves
// both the command loop and the questions the app asks (alerts, action sheets, prompts, pickers).
using System.Collections.Concurrent;

namespace CharitySync.Host;

public static class HostConsole
{
    private static readonly ConcurrentQueue<TaskCompletionSource<string?>> Questions = new();

    /// <summary>Where the host writes; tests may point it elsewhere.</summary>
    public static TextWriter Out { get; set; } = Console.Out;

    /// <summary>Questions asked and not yet answered.</summary>
    public static int OpenQuestions => Questions.Count;

    public static void Report(string what, string text)
    {
        lock (Out)
            Out.WriteLine($"[{what}] {text}");
    }

    /// <summary>Prints the question and waits for the next typed line (null when input ended).</summary>
    public static Task<string?> AskAsync(string question)
    {
        Report("?", question);
        var answer = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Questions.Enqueue(answer);
        return answer.Task;
    }

    /// <summary>Gives the line to the oldest open question; false when none is open.</summary>
    public static bool Answer(string? line)
    {
        if (!Questions.TryDequeue(out var question))
            return false;
        question.SetResult(line);
        return true;
    }

    /// <summary>Input ended: every open question gets no answer.</summary>
    public static void CloseQuestions()
    {
        while (Answer(null))
        {
        }
    }
}
