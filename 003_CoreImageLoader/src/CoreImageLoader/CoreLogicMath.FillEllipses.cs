namespace CoreImageLoader;

public static partial class CoreLogicMath
{
    /// <summary>
    /// Fills the holes of a 0/1 foreground map: every background pixel that no 4-connected
    /// background path joins to the map's edge becomes 1. Returns the number of pixels filled.
    /// </summary>
    public static int FillEllipses(byte[] fgMap, int width, int height)
    {
        int length = checked(width * height);
        if (fgMap == null || fgMap.Length < length) throw new ArgumentException("fgMap is smaller than width × height.", nameof(fgMap));
        if (width <= 0 || height <= 0) return 0;
        var outside = new bool[length];
        var queue = new int[length];
        int head = 0, tail = 0;
        void Seed(int i) { if (fgMap[i] == 0 && !outside[i]) { outside[i] = true; queue[tail++] = i; } }
        for (int x = 0; x < width; x++) { Seed(x); Seed((height - 1) * width + x); }
        for (int y = 0; y < height; y++) { Seed(y * width); Seed(y * width + width - 1); }
        while (head < tail)
        {
            int i = queue[head++], x = i % width, y = i / width;
            if (x > 0) Seed(i - 1);
            if (x < width - 1) Seed(i + 1);
            if (y > 0) Seed(i - width);
            if (y < height - 1) Seed(i + width);
        }
        int filled = 0;
        for (int i = 0; i < length; i++)
            if (fgMap[i] == 0 && !outside[i]) { fgMap[i] = 1; filled++; }
        return filled;
    }
}
