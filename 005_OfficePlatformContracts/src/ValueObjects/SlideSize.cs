/*
 * Immutable width and height of a slide, with With methods that copy one value and replace the
 * other; there is no equality override, so Equals compares references.
 */
namespace OfficePlatform.Contracts.ValueObjects
{
    public sealed class SlideSize
    {
        public SlideSize(float width, float height)
        {
            Width = width;
            Height = height;
        }

        public float Width { get; }
        public float Height { get; }

        public SlideSize WithWidth(float width) => new SlideSize(width, Height);
        public SlideSize WithHeight(float height) => new SlideSize(Width, height);
    }
}
