// Stand-in for the game's MessageHud: only where a message goes on the screen. Showing the
// message is Player.Message's part.
public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }
}
