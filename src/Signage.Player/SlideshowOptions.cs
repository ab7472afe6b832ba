namespace Signage.Player
{
    /// <summary>How a picture is scaled to the screen.</summary>
    public enum ImageScaling
    {
        /// <summary>
        /// Each enum here gives zero to its first member, so a default value means Fit, Natural
        /// order and Fade.
        /// </summary>
        Fit = 0,
        Fill = 1,
    }

    /// <summary>The order in which slides are shown.</summary>
    public enum SlideOrdering
    {
        Natural = 0,
        Shuffle = 1,
    }

    /// <summary>How one slide changes to the next.</summary>
    public enum SlideTransition
    {
        Fade = 0,
        Cut = 1,
    }
}
