/*
 * Declares four internal classes that hold only public auto-properties, with no constructors,
 * methods or checks, so callers set and read every value directly and any rule on the values lives
 * elsewhere.
 */
namespace OTWidgetDoCmd
{
    internal class OTUserStruct
    {
        public int id { set; get; }

        public string name { set; get; }

        public string username { set; get; }

        public int permission { set; get; }

        public string unit { set; get; }

        public string email { set; get; }

        public string phone { set; get; }
    }

    internal class OTContractStruct
    {
        public int id { set; get; }

        public string contract { set; get; }

        public string city { set; get; }

        public string town { set; get; }

        public string sect { set; get; }

        /// <summary>
        /// The dates are plain strings, so no format is enforced or parsed here, and comparing them
        /// compares text.
        /// </summary>
        public string startDate { set; get; }

        public string endDate { set; get; }

        public string geo { set; get; }
    }

    internal class OTDataStruct
    {
        public int id { set; get; }

        public string contract { set; get; }

        public string startDate { set; get; }

        public string endDate { set; get; }

        public string landNo { set; get; }

        public string taxNo { set; get; }

        public string houseTaxNo { set; get; }

        /// <summary>
        /// Both numeric amounts are doubles, so decimal values may not be stored exactly.
        /// </summary>
        public double area { set; get; }

        public double landUnitPrice { set; get; }
    }

    internal class OTLogStruct
    {
        public int id { set; get; }

        public string username { set; get; }

        public string operation { set; get; }

        /// <summary>
        /// The time is also kept as unparsed text.
        /// </summary>
        public string time { set; get; }
    }
}
