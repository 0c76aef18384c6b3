namespace Parkour
{
    // The move the local player is in; None between moves. Tools lists these names for
    // `parkour watch`, and Moves records a wall jump under the WallJump name.
    public enum Move
    {
        None,
        WallRun,
        WallJump,
        Climb,
        Hang,
        PullUp,
        Slide,
    }
}
