/*
 * Stores six string values about a source, copied from the constructor arguments into private
 * fields; no member of this class returns them.
 */
using MvvmHelpers;

namespace ControlBLE.Models
{
    public class SourcesModel
    {
        string number, source, input, legend, ctype, address;

        public SourcesModel(string Number, string Source, string Input, string Legend, string CType, string Address)
        {
            this.number = Number;
            this.source = Source;
            this.input = Input;
            this.legend = Legend;
            this.ctype = CType;
            this.address = Address;
        }
    }
}
