using System.Collections.Generic;
using System.Linq;
using NORNETO.Framework.Data;
using NORNETO.Products.ERP.Model;

namespace NORNETO.Products.ERP.BLL
{
    public class V_DD
    {
        public List<V_DDInfo> GetList(List<QueryCriteria> criteria)
        {
            return Db.Guids("V_DD", criteria).Select(guid => new V_DDInfo() { Guid = guid }).ToList();
        }
    }
}
