/*
 * Plain field holder describing one position open or close for MonEvent.Pos, with string fields
 * starting as empty rather than null.
 */
namespace CopyTradeMonitor
{
    public class PosInfo
    {
        public bool Close;
        public bool Partial;
        public bool IsMaster;
        public double Lots;
        public double Price;
        public double ClosePrice;
        public string Who = "";
        public string Side = "";
        public string Symbol = "";
        public string Money = "";
        public string Compare = "";
    }
}
