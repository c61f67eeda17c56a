/*
 * Checks the CSV product import by calling CSVInSHANGPIN.insertdata directly and reading the
 * SHANGPIN row back. One test follows a product into its stored columns and picture bytes, and
 * checks that a file that cannot be read returns -1. The other shows that a code differing only in
 * letter case is refused and the first row stays as it was.
 */
using System.Data.SqlClient;
using Xunit;

namespace NORNETO.Products.ERP.TAOBAO.Tests
{
    public class CsvImportTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so TestDb.Fresh runs before every test and no
        /// rows carry over from one test to the next.
        /// </summary>
        public CsvImportTests()
        {
            TestDb.Fresh();
        }

        /// <summary>
        /// Fixes every other insertdata argument, so the tests vary only the code, title, price and
        /// picture; the "5" after the price comes back as num.
        /// </summary>
        private static bool Insert(string code, string name, string price, byte[] images)
        {
            return new CSVInSHANGPIN().insertdata(code, name, "50010850", "1,2", "new", "浙江", "杭州", "fixed", price, "5", "14",
                "seller", "10", "15", "20", "false", "true", "true", "false", "长袖衬衫", "20000:3275069", "1627207:28341", images);
        }

        [Fact]
        public void insertdata_stores_the_product()
        {
            Assert.True(Insert("SJ-001", "男士长袖衬衫", "128.50", new byte[] { 0xFF, 0xD8, 1, 2 }));

            var rows = TestDb.Query("select SPDM2, cid, price, num, location_city, [desc], props, images from SHANGPIN where SPDM=@spdm", new SqlParameter("@spdm", "SJ-001"));
            Assert.Single(rows.Rows);
            Assert.Equal("男士长袖衬衫", rows.Rows[0]["SPDM2"]);
            Assert.Equal("50010850", rows.Rows[0]["cid"]);
            Assert.Equal(128.50m, System.Convert.ToDecimal(rows.Rows[0]["price"]));
            Assert.Equal(5, rows.Rows[0]["num"]);
            Assert.Equal("杭州", rows.Rows[0]["location_city"]);
            Assert.Equal("20000:3275069", rows.Rows[0]["props"]);
            Assert.Equal(new byte[] { 0xFF, 0xD8, 1, 2 }, rows.Rows[0]["images"]);

            // A file that cannot be read is told apart from a file whose rows all went in.
            Assert.Equal(-1, new CSVInSHANGPIN().CSV_InsertSHANGPIN("no-such-file.csv"));
        }

        [Fact]
        public void insertdata_leaves_a_code_that_is_already_there()
        {
            Assert.True(Insert("SJ-002", "第一件", "10", null));
            // The lower-case code counts as the same product: insertdata returns false, and the
            // first title and its null picture stay.
            Assert.False(Insert("sj-002", "第二件", "20", null));

            var rows = TestDb.Query("select SPDM2, images from SHANGPIN");
            Assert.Single(rows.Rows);
            Assert.Equal("第一件", rows.Rows[0]["SPDM2"]);
            Assert.IsType<System.DBNull>(rows.Rows[0]["images"]);
        }
    }
}
