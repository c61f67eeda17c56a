using System.Collections.Generic;
using System.Linq;
using NORNETO.Framework.Data;
using NORNETO.Products.ERP.Model;

namespace NORNETO.Products.ERP.BLL
{
    public class VW_DDList
    {
        public List<VW_DDListInfo> GetList(List<QueryCriteria> criteria)
        {
            return Db.Guids("VW_DDList", criteria).Select(guid => new VW_DDListInfo() { Guid = guid }).ToList();
        }
    }
}
