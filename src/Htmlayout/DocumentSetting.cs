/*
 * A plain value struct holding document margins, offsets and a clip flag for layout.
 */
namespace Htmlayout
{
    /*
     * For C# auto layout
     */

    public struct DocumentSetting
    {
        public int marginLeft;
        public int marginTop;
        public int marginRight;
        public int marginBottom;
        public int offsetLeft;
        public int offsetTop;
        public bool clip;
    };  
}
