// Stand-in for SharpVectors' SvgViewbox (the SVG renderer is not served here): a plain Viewbox that keeps its Source and draws nothing.
using System.Windows.Controls;

namespace SharpVectors.Converters
{
    public class SvgViewbox : Viewbox
    {
        public Uri? Source { get; set; }
    }
}
