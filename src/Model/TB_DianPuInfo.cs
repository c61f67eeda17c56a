using System;

namespace NORNETO.Products.ERP.Model
{
    /// <summary>A row of TB_DianPu: a Taobao shop of the ERP. PWD keeps the password as Base64 of its UTF-8 bytes.</summary>
    public class TB_DianPuInfo
    {
        public string Guid { get; set; }
        public string nick { get; set; }
        public string ZhangHao { get; set; }
        public string PWD { get; set; }
        public DateTime? YWRQ { get; set; }
        public DateTime? YWRQ_END { get; set; }
        public string CK_GUID { get; set; }
        public string KW_GUID { get; set; }
    }
}
