/*
 * Names five values, numbered 0 to 4 in order, so an unset value reads as Product.
 */
namespace Flowcharts.Core.Models;

public enum FontSizeWriter
{
    Product,
    User,
    Fit,
    Scale,
    Unrecorded
}
