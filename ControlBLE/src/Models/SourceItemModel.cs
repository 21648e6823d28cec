/*
 * Pairs a source number with its source text as two settable strings.
 */
using System;

namespace ControlBLE.Models
{
    public class SourceItemModel
    {
        public String Number { set; get; }
        public String Source { set; get; }
    }
}
