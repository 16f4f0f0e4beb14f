// Stand-in for the MARC batch program (the host) that loads src/__filter.cs:
// only its batch object and filter document, with the members that the script uses.
using LanvoTec.MarcDom;

namespace dp2Batch
{
    public class MyBatch
    {
        public string Title = "";
    }

    public class MyFilterDocument : FilterDocument
    {
        public MyBatch Batch = null;
    }
}
