using System.Drawing;

namespace TAUNT
{
    /// <summary>
    /// A row of Count copies of one icon, spaced by gap (which may be negative to overlap).
    /// </summary>
    class ResourceIcon
    {
        private int count;
        public int Count
        {
            get
            {
                return count;
            }
            private set
            {
                count = value;
            }
        }
        private Bitmap icon;
        private int gap;
        /// <param name="p_gap">Gap between in-game resources icon. As Most icons have huge empty paddings to the right of the "character", this value is usually negative.</param>
        public ResourceIcon(Bitmap p_icon, int p_count, int p_gap)
        {
            Count = p_count;
            icon = p_icon;
            gap = p_gap;
        }
        public int Width()
        {
            // E.g. count 3, icon width 20, gap -6 gives 3*20 + 2*(-6) = 48. A count of 0 gives
            // -gap, so the placeholder still adds width when gap is nonzero.
            return Count * icon.Width + (Count - 1) * gap;
        }
        public int Height()
        {
            return icon.Height;
        }
        public void Draw(Graphics graphics, int x, int y)
        {
            for (int i = 0; i < Count; i++)
            {
                graphics.DrawImage(icon, x + i * (icon.Width + gap), y);
            }
        }
    }
}
