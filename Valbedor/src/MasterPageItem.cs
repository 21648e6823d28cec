/*
 * Holds a settable display title paired with a settable Type.
 */
using System;
namespace Valbedor
{
    public class MasterPageItem
    {
        public string Title { get; set; }
        public Type TargetType { get; set; }

    }
}
