using System.Runtime.InteropServices;

namespace SQLVb6Connection
{
    // one row of the NameKey table, as NameKeyTable returns it
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class NameKeyRow
    {
        public string description;
        public string tablename;
        public string colname;
        public int colindex;
    }
}
