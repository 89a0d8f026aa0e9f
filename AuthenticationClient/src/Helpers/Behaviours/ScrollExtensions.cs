namespace AuthenticationClient.Helpers.Behaviours
{
    public static class ScrollExtensions
    {
        /// <summary>
        /// True when the bottom of the content is in view, which includes content that fits
        /// without scrolling.
        /// </summary>
        public static bool IsFullyScrolled(this double scrollY, double viewHeight, double contentHeight)
        {
            return scrollY + viewHeight >= contentHeight;
        }
    }
}
