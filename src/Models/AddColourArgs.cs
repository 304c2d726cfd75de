/*
 * Record pairing a hex colour with monogram lines and a design canvas width and height.
 */
using System.Collections.Generic;

namespace DralaFen.App.Models {
    public record AddColourArgs(string Hex, List<MonogramLine> Lines,
      (int W, int H) DesignCanvas);
}
