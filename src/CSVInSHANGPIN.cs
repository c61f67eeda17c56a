/*
 * Loads product rows from an .xls or .csv spreadsheet and stores each one through a SQL Server
 * stored procedure. CSV_InsertSHANGPIN asks Get_FileData_AsDataSet for the file's contents, which
 * opens it through the Jet OLE DB provider and drops rows whose every field is DBNull. It then
 * reads a fixed set of header-named columns from each remaining row and, if one exists, a JPEG
 * picture from an images folder next to the file. Each row goes to insertdata, which runs
 * p_TB_SHANGPIN_CSVIN on the "EC-ERP" connection string and reports success when the returned
 * scalar is above zero.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.IO;
using System.Data.Odbc;
using NORNETO.Framework.Data;
using System.Configuration;

namespace NORNETO.Products.ERP.TAOBAO
{
    /// <summary>
    /// Has no fields, so calls share no state; every call opens its own file and database
    /// connections.
    /// </summary>
    public class CSVInSHANGPIN
    {
        /// <summary>
        /// Returns the number of rows for which insertdata returned false or that threw; rows that
        /// were accepted are not counted, and a failing row does not stop the rows after it. -1 when
        /// the file cannot be read.
        /// </summary>
        public int CSV_InsertSHANGPIN(string sFile)
        {
            // Only ever incremented, and it is returned from both the normal exit and the outer
            // catch, so a caller may get a partial count.
            int results = 0;

            // A null here means the file could not be opened, had an unsupported extension or
            // produced no table, and the method returns -1 further down.
            DataSet jxcDataset = Get_FileData_AsDataSet(sFile);
            if (jxcDataset != null)
            {
                try
                {
                    // Get_FileData_AsDataSet returns either null or a set whose first table
                    // already exists, so this index is not expected to fail here.
                    DataTable myTable = jxcDataset.Tables[0];
                    // Pictures are looked up in the images folder beside the file.
                    string imageFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(sFile)), "images");
                    for (int i = 0; i < myTable.Rows.Count; i++)
                    {
                        try
                        {
                            // Columns are looked up by header text because HDR=YES makes the first
                            // spreadsheet row the header; a missing header throws
                            // ArgumentException and the row is counted as failed, while a DBNull
                            // cell becomes an empty string.
                            string spmc = myTable.Rows[i]["宝贝名称"].ToString();  //宝贝名称
                            string baoBeiLM = myTable.Rows[i]["宝贝类目"].ToString();  //宝贝类目
                            string dianPuLM = myTable.Rows[i]["店铺类目"].ToString();  //店铺类目
                            string xinJiuDC = myTable.Rows[i]["新旧程度"].ToString();  //新旧程度
                            string sheng = myTable.Rows[i]["省"].ToString();  //省
                            string shi = myTable.Rows[i]["城市"].ToString();  //城市
                            string chuShouFS = myTable.Rows[i]["出售方式"].ToString();  //出售方式
                            string price = myTable.Rows[i]["宝贝价格"].ToString();  //宝贝价格
                            string num = myTable.Rows[i]["宝贝数量"].ToString();  //宝贝数量
                            string youXQ = myTable.Rows[i]["有效期"].ToString();  //有效期
                            string yunFCD = myTable.Rows[i]["运费承担"].ToString();  //运费承担
                            string pingYou = myTable.Rows[i]["平邮"].ToString();  //平邮
                            string kuaiDi = myTable.Rows[i]["快递"].ToString();  //快递
                            string EMS = myTable.Rows[i]["EMS"].ToString();  //EMS
                            string FaPiao = myTable.Rows[i]["发票"].ToString();  //发票
                            string baoXiu = myTable.Rows[i]["保修"].ToString();  //保修
                            string zidongChongFa = myTable.Rows[i]["自动重发"].ToString();  //自动重发
                            string chuChuangTuiJian = myTable.Rows[i]["橱窗推荐"].ToString();  //橱窗推荐
                            string baoBeiMS = myTable.Rows[i]["宝贝描述"].ToString();  //宝贝描述

                            string baoBeiSX = myTable.Rows[i]["宝贝属性"].ToString();  //宝贝属性
                            string XSSXZH = myTable.Rows[i]["销售属性组合"].ToString();  //销售属性组合
                            string XTP = myTable.Rows[i]["新图片"].ToString();  //新图片
                            // These two columns are read but the values are discarded. A missing
                            // column still throws, which counts the row as failed.
                            myTable.Rows[i]["用户输入ID串"].ToString();  //用户输入ID串
                            myTable.Rows[i]["用户输入名-值对"].ToString();  //用户输入名-值对
                            string spdm2 = myTable.Rows[i]["商家编码"].ToString();  //商品编码

                            //XTP="def4e730e43_W_T.jpg:0"
                            string imageName = XTP.Split(':')[0];
                            // The file name searched is the part of 新图片 before the first colon
                            // with ".jpg" appended; with no colon the whole value is used.
                            byte[] xts = null;
                            // When no file matches, images is passed as null.
                            if (File.Exists(Path.Combine(imageFolder, imageName + ".jpg")))
                            {
                                MemoryStream ms = new MemoryStream();
                                // Image.FromFile keeps the file open until the image is disposed,
                                // and an unreadable picture throws, which fails only this row.
                                System.Drawing.Image myImage = System.Drawing.Image.FromFile(Path.Combine(imageFolder, imageName + ".jpg"));
                                myImage.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                                // The picture is re-encoded as JPEG into memory, so the bytes
                                // stored are the JPEG encoder's output, not the file's original
                                // bytes.
                                xts = ms.ToArray();

                                ms.Dispose();
                                ms.Close();
                                myImage.Dispose();
                            }
                            // Arguments match insertdata by position, and all but the last are
                            // strings, so a reorder still compiles; the 商家编码 value goes to @spdm
                            // and the item name to @spdm2.
                            if (!insertdata(spdm2, spmc, baoBeiLM, dianPuLM, xinJiuDC, sheng, shi, chuShouFS, price, num, youXQ, yunFCD, pingYou, kuaiDi,
                                EMS, FaPiao, baoXiu, zidongChongFa, chuChuangTuiJian, baoBeiMS, baoBeiSX, XSSXZH, xts))
                            {
                                results++;
                            }
                        }
                        catch
                        {
                            // Catches missing columns, image errors and database errors alike, and
                            // then moves on to the next row.
                            results++;
                        }
                    }
                    return results;
                }
                catch
                {
                    // Reached only by failures outside the per-row try, such as building the image
                    // folder path.
                    return results;
                }
            }
            return -1;
        }
        public DataSet Get_FileData_AsDataSet(string sFile)
        {
            //先确定一下sFile 是xls还是csv格式
            try
            {
                DataSet dataset = new DataSet();
                // The extension test ignores case and surrounding spaces; a name that ends in
                // neither XLS nor CSV leaves the set with no tables. For example, "a.xlsx" ends in
                // "XLSX", so neither branch runs.
                if (sFile.Trim().ToUpper().EndsWith("XLS"))
                {
                    // IMEX=1 makes columns with mixed content read as text, and the Jet 4.0
                    // provider is available only to 32-bit processes.
                    string connectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + sFile + ";Extended Properties='Excel 8.0;HDR=YES;IMEX=1;'";
                    // 建立OLEDB接口并读取Execel数据
                    System.Data.OleDb.OleDbConnection myConn = new System.Data.OleDb.OleDbConnection(connectionString);
                    myConn.Open();

                    //取Excel表中的工作表名称。
                    System.Data.DataTable dtExcelSchema;
                    dtExcelSchema = myConn.GetOleDbSchemaTable(System.Data.OleDb.OleDbSchemaGuid.Tables, null);
                    // Column 2 of the schema table is TABLE_NAME, so only the first sheet the
                    // provider lists is imported.
                    string sheetName = dtExcelSchema.Rows[0][2].ToString().Trim();
                    // Given a connection string, the adapter opens and closes a connection of its
                    // own, separate from myConn.
                    System.Data.OleDb.OleDbDataAdapter ad = new System.Data.OleDb.OleDbDataAdapter(("SELECT * FROM [" + sheetName + "]"), connectionString);
                    ad.Fill(dataset);

                    if (myConn.State == ConnectionState.Open) myConn.Close();
                    dataset.Tables[0].AcceptChanges();
                }

                else if (sFile.Trim().ToUpper().EndsWith("CSV"))
                {
                    FileInfo fi = new FileInfo(sFile);
                    // For text files, Jet takes a folder as the data source and treats each file
                    // in it as a table, which is why the query uses the bare file name.
                    string Import_Data_Conn_string = string.Format(@"Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0};Extended Properties='text;HDR=Yes;IMEX=1;FMT=Delimited;'", fi.DirectoryName);
                    System.Data.OleDb.OleDbConnection csv_conn = new System.Data.OleDb.OleDbConnection(Import_Data_Conn_string);

                    csv_conn.Open();
                    string csv_s = "select * from [" + fi.Name + "]";

                    System.Data.OleDb.OleDbDataAdapter csv_da = new System.Data.OleDb.OleDbDataAdapter(csv_s, csv_conn);
                    // The table is named "csv", but it is still Tables[0] because the set was
                    // empty before this.
                    csv_da.Fill(dataset, "csv");
                    csv_conn.Close();
                }
                //删除空行
                if (dataset != null)
                {
                    // With an unsupported extension there is no Tables[0], so this line throws and
                    // the catch returns null.
                    int iColumns = dataset.Tables[0].Columns.Count;
                    bool isNullRow = true;
                    // Walks backwards so removing a row does not move the rows that are still to
                    // be checked. For example, with rows 0 to 2 and row 2 empty, row 2 is removed
                    // first and rows 0 and 1 keep their places.
                    for (int i = dataset.Tables[0].Rows.Count - 1; i >= 0; i--) //逐行判断
                    {
                        DataRow dr = dataset.Tables[0].Rows[i];
                        isNullRow = true;
                        for (int j = 0; j < iColumns; j++)  //遍历每个字段
                        {
                            // Only DBNull counts as empty, so a row holding empty strings or
                            // spaces is kept.
                            if (!Convert.IsDBNull(dr[j]))
                            {
                                isNullRow = false;
                                break;
                            }
                        }

                        if (isNullRow)
                        {
                            dataset.Tables[0].Rows.Remove(dr);  //移除该行
                        }
                    }
                }
                return dataset;
            }
            catch (Exception)
            {
                // Every failure, whether opening the file, reading the schema or reading the
                // sheet, becomes null and leaves the reason unreported.
                return null;
            }
        }
        public bool insertdata(string sjbh, string spdm2, string lm, string seller_cids, string stuff_status,
            string location_state, string location_city, string type, string price, string num, string valid_thru,
            string freight_payer, string post_fee, string express_fee, string ems_fee, string has_invoice,
            string has_warranty, string auto_repost, string has_showcase, string desc, string sx, string xssx, byte[] images)
        {

            SqlParameter[] myparameters = new SqlParameter[]{
  new SqlParameter("@spdm", sjbh),
  new SqlParameter("@spdm2", spdm2),
  new SqlParameter("@lm", lm),
  new SqlParameter("@seller_cids", seller_cids),
  new SqlParameter("@stuff_status", stuff_status),
  new SqlParameter("@location_state", location_state),
  new SqlParameter("@location_city", location_city),
  new SqlParameter("@type", type),
  new SqlParameter("@price", price),
  new SqlParameter("@num", num),
  new SqlParameter("@valid_thru", valid_thru),
  new SqlParameter("@freight_payer", freight_payer),
  new SqlParameter("@post_fee", post_fee),
  new SqlParameter("@express_fee", express_fee),
  new SqlParameter("@ems_fee", ems_fee),
  new SqlParameter("@has_invoice", has_invoice),
  new SqlParameter("@has_warranty", has_warranty),
  new SqlParameter("@auto_repost", auto_repost),
  new SqlParameter("@has_showcase", has_showcase),
  new SqlParameter("@desc", desc),
  new SqlParameter("@sx", sx),
  new SqlParameter("@xssx", xssx),
  new SqlParameter("@images", images)};

            // The cast throws if the procedure returns NULL or a non-int value, and the caller
            // counts that as a failed row; ExecuteScalar takes the first column of the first row.
            int result = (int)SqlHelper.ExecuteScalar(ConfigurationManager.ConnectionStrings["EC-ERP"].ConnectionString, CommandType.StoredProcedure, "p_TB_SHANGPIN_CSVIN", myparameters);

            return result > 0;
        }
    }
}
