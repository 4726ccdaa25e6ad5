// Stand-in for the data format numbers of the maker's C++ data library, which can't be had. It
// holds only the member DataWrapC.cs uses.
namespace SrcLibCpp
{
    public class DataWrap
    {
        public enum FileFormat
        {
            E_FF_ESRI_FILEGDB = 20
        }
    }
}
