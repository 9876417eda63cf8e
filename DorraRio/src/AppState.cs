namespace DorraRio
{
    /// <summary>
    /// This enum is used to represent the two possible states of the current application
    /// </summary>
    public enum AppState
    {
        /// <summary>
        /// Application state is background and has no user interaction, such as app being paused or killed.
        /// </summary>
        BackGround,
        /// <summary>
        /// Application state is foreground and can interact with.
        /// </summary>
        ForeGround
    }
}
