using System.Text.Json;
using CydaTro.Core.Sessions;

namespace CydaTro.App;

/// <summary>One question put to the guest on the native screen; it is answered at most once.</summary>
public sealed class NativeChoiceQuestion
{
    private readonly TaskCompletionSource<string?> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal bool TryAnswer(string? value) => _answer.TrySetResult(value);

    internal bool TryCancel() => _answer.TrySetCanceled();

    /// <summary>The answer, or null when the guest did not choose within the timeout.</summary>
    public async Task<string?> WaitAsync(TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            return await _answer.Task.WaitAsync(timeout, ct);
        }
        catch (TimeoutException)
        {
            return null;
        }
    }

    public Task<string?> WaitAsync(CancellationToken ct) => _answer.Task.WaitAsync(ct);
}

/// <summary>
/// Holds the single open guest question of one screen. Beginning a new question cancels the
/// previous one, so a tap on an old overlay can never answer a newer question.
/// </summary>
public sealed class NativeChoiceBroker
{
    private NativeChoiceQuestion? _current;

    public NativeChoiceQuestion Begin()
    {
        var question = new NativeChoiceQuestion();
        Interlocked.Exchange(ref _current, question)?.TryCancel();
        return question;
    }

    public bool Current(NativeChoiceQuestion question) => ReferenceEquals(Volatile.Read(ref _current), question);

    public bool IsCurrent(NativeChoiceQuestion question) => Current(question);

    public async Task<string> WaitAsync(NativeChoiceQuestion question, CancellationToken ct)
        => await question.WaitAsync(ct) ?? "null";

    /// <summary>Answers the question only while it is the open one.</summary>
    public bool TryComplete(NativeChoiceQuestion question, string answer)
        => Current(question) && question.TryAnswer(answer);

    public void Choose(NativeChoiceQuestion question, string? answer)
    {
        if (Current(question)) question.TryAnswer(answer);
    }

    /// <summary>Answers with an option only when it is one of the options shown.</summary>
    public void Pick(NativeChoiceQuestion question, string option, IReadOnlyCollection<string> options)
    {
        if (options.Contains(option)) TryComplete(question, option);
    }

    /// <summary>A survey answer, sent as its JSON text ("null" for no answer).</summary>
    public void Submit(NativeChoiceQuestion question, GuestField field, JsonElement? value)
        => TryComplete(question, value is { } answer ? answer.GetRawText() : "null");

    /// <summary>A "Terug" tap; its answer is not valid JSON, so it never looks like a submitted value.</summary>
    public void Back(NativeChoiceQuestion question) => TryComplete(question, "__native_back__");

    /// <summary>Cancels the open question; its waiter sees an OperationCanceledException.</summary>
    public void Cancel() => Interlocked.Exchange(ref _current, null)?.TryCancel();

    /// <summary>Closes the question if it is still the open one.</summary>
    public void Close(NativeChoiceQuestion question)
    {
        if (Interlocked.CompareExchange(ref _current, null, question) == question) question.TryCancel();
    }
}
