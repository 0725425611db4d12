using System;

namespace PriteTro.Droid.Badge
{
    // The launcher-icon badge: keeps the count shown on the app's icon.
    public class BadgeImplementation
    {
        public int Count { get; private set; }

        public void SetBadge(int count)
        {
            // Negative counts are stored as zero: SetBadge(-3) leaves Count at 0.
            Count = Math.Max(0, count);
        }
    }

    public static class Badge
    {
        public static BadgeImplementation Implementation { get; set; } = new BadgeImplementation();
    }
}
