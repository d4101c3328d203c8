/*
 * States for the TORVAVO mark, covering idle, activity phases, completion, blocked and offline.
 */
namespace TelvaLor.Ui
{
    public enum TorvavoMarkState
    {
        Static = 0,
        Intro = 1,
        Listening = 2,
        Thinking = 3,
        Streaming = 4,
        Done = 5,
        Blocked = 6,
        Offline = 7,
    }
}
