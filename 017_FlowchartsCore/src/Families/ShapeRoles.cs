/*
 * Flag set of shape roles in which each role is its own bit, so roles combine with OR; for
 * example, Node | Label is 5.
 */
using System;

namespace Flowcharts.Core.Families
{
    [Flags]
    public enum ShapeRoles
    {
        None = 0,
        Node = 1 << 0,
        Connector = 1 << 1,
        Label = 1 << 2,
        Container = 1 << 3,
        Companion = 1 << 4
    }
}
