/*
 * Names nine values, numbered 0 to 8; Other is last, and an unset value reads as TitlePlaceholder.
 */
namespace Flowcharts.Core.Models
{
    public enum ForeignShapeKind
    {
        TitlePlaceholder,
        BodyPlaceholder,
        SubtitlePlaceholder,
        TextBox,
        Picture,
        Chart,
        SmartArt,
        Table,
        Other
    }
}
