// Stand-in for NetOffice/PowerPoint: the base of every wrapped object. There is no COM object behind
// it, so the wrapper is its own underlying object and late-bound calls reach its public members.
namespace NetOffice
{
    public class COMObject
    {
        public object UnderlyingObject => this;
    }
}
