namespace GarleZa.UI;

/// <summary>
/// When the chat field may hold the team's typing.
///
/// The chat takes the keyboard only while the human means to type, and gives it back the
/// moment that ends: a click anywhere else, Send, Escape, an empty Enter, or a chat opened
/// transiently for a line.
///
/// These are the decisions only, with no renderer state in them, so the take and release
/// branches can be tested on their own.
/// </summary>
public static class ChatFocusRules
{
    /// <summary>
    /// Why the panel is open. The distinction is why a line arriving must not take the
    /// team's typing: the chat's own key or the panel's own button is the human asking to
    /// speak; the server's line is just something arriving.
    /// </summary>
    public enum OpenCause { ChatKey, ChatButton, UnreadKey, LineArrived, Refresh }

    /// <summary>
    /// How typing ended. Escape, an empty Enter and Send are the human saying they are done;
    /// <see cref="PointerElsewhere"/> is a press that landed outside the field.
    /// </summary>
    public enum TypingEnd { Escape, EmptyEnter, Sent, Refused, PointerElsewhere }

    /// <summary>
    /// Whether an open is one the human asked for with a key or the panel's own button. False
    /// for a line arriving or a rebuild: neither may take the team's typing as a side effect.
    /// </summary>
    public static bool TakesFocus(OpenCause cause) =>
        cause is OpenCause.ChatKey or OpenCause.ChatButton;

    /// <summary>
    /// A press releases the field's hold only when the field holds it and the press landed
    /// OUTSIDE it: a click inside is how the human keeps typing.
    /// </summary>
    public static bool ReleasesOnPointerPress(bool fieldFocused, bool onComposer) =>
        fieldFocused && !onComposer;

    /// <summary>
    /// Whether a press's button is one the press handlers walk: buttons 1 to 3.
    /// </summary>
    public static bool IsPressButton(long buttonIndex) => buttonIndex is >= 1 and <= 3;

    /// <summary>
    /// Whether sending keeps the board. On a hardware keyboard it always gives it up: a field
    /// still holding the board would take every key the sender presses next.
    /// </summary>
    public static bool KeepsFocusAfterSend(bool softKeyboard) => softKeyboard;

    /// <summary>
    /// Whether the board leaves the field once typing ends. Escape, an empty Enter and a press
    /// elsewhere always release it; a send releases it unless <see cref="KeepsFocusAfterSend"/>,
    /// and a refused line keeps it so the team can go on typing.
    /// </summary>
    public static bool ReleasesFocus(TypingEnd end, bool softKeyboard) =>
        end switch
        {
            TypingEnd.Sent => !KeepsFocusAfterSend(softKeyboard),
            TypingEnd.Refused => false,
            _ => true,
        };

    /// <summary>
    /// Whether opening brings the team's typing with it, transient or not. Only a key or the
    /// panel's button takes typing, and only of a panel that was not already open: a line
    /// arriving or a rebuild that re-opens the panel is the server acting.
    /// </summary>
    public static bool OpensTransiently(OpenCause cause, bool alreadyShowing) =>
        TakesFocus(cause) && !alreadyShowing;

    /// <summary>
    /// Whether the team's end of the conversation closes a transient panel. Escape always
    /// closes it; an empty Enter or a send closes it unless a soft keyboard is up; a refusal
    /// or a press elsewhere leaves it open.
    /// </summary>
    public static bool ClosesChat(TypingEnd end, bool transient, bool softKeyboard) =>
        transient && end switch
        {
            TypingEnd.Escape => true,
            TypingEnd.EmptyEnter or TypingEnd.Sent => !softKeyboard,
            _ => false,
        };

    /// <summary>
    /// Whether a transient panel stays open while the board leaves its field. Escape releases
    /// on every platform, a soft keyboard included, so it never stays.
    /// </summary>
    public static bool StaysTransient(TypingEnd end, bool transient, bool softKeyboard) =>
        transient && !ReleasesFocus(end, softKeyboard);

    /// <summary>
    /// Whether a release should wait for the hotkey poll rather than happen in its callback:
    /// every end except a press elsewhere comes from a key the other hotkeys may still see.
    /// </summary>
    public static bool ReleaseWaitsForHotkeyPoll(TypingEnd end) =>
        end != TypingEnd.PointerElsewhere;

    /// <summary>
    /// Whether a refresh's rebuild puts the board back into the field it rebuilds: a field
    /// that held the board before the rebuild holds it again after.
    /// </summary>
    public static bool RefocusAfterRebuild(bool hadFocus) => hadFocus;
}
