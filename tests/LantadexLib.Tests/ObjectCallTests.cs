/*
 * Checks LantadexAPI's calls on a single object of Shop: dashboard rows, params and actions, child
 * rows reached through an action, reports in three formats, updates, the object's definition, and
 * functions and custom buttons with each result type. Order is the typed target for GetChildData.
 * All tests share one class fixture and one admin client. The update test writes Orders rows that
 * the child-data test also reads: order 12 keeps CustomerId 2, and order 13 belongs to CustomerId
 * 4, so the child-data asserts hold whichever test runs first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelnoRex.Tests
{
    public class ObjectCallTests : IClassFixture<ServerFixture>
    {
        public class Order
        {
            public int OrderId { get; set; }
            public string Item { get; set; }
        }

        private ServerFixture _server;
        private LantadexAPI _api;

        public ObjectCallTests(ServerFixture aServer)
        {
            _server = aServer;
            _api = aServer.Api();
        }

        [Fact]
        public void GetDashboardDataGivesTheDashboardsRows()
        {
            // Dashboard data is the object's rows with no filter. The cells come back as strings,
            // as the ItemArray compare shows.
            DataTable lTable = _api.GetDashboardData("Shop", "Sales");

            Assert.Equal(new[] { "Month", "Total" }, lTable.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new object[] { "February", "950" }, lTable.Rows[1].ItemArray);
        }

        [Fact]
        public void GetParamsGivesNamesAndCaptionedValues()
        {
            // A param pairs each caption with its value, such as 'Oslo city' with Oslo. GetParams
            // gives the param names only.
            LantadexParam lCity = Assert.Single(_api.GetParamsWithData("Shop", "Customers"));

            Assert.Equal("City", lCity.Name);
            Assert.Equal(new Dictionary<string, string> { { "Oslo city", "Oslo" }, { "Bergen city", "Bergen" } }, lCity.Values);
            Assert.Equal(new[] { "City" }, _api.GetParams("Shop", "Customers"));
        }

        [Fact]
        public void GetActionsGivesChildActionsAndCustomButtons()
        {
            // Actions keep the data's order: the child action first, then the Greet custom button.
            // The server tells a custom button by ForeignTable CB. Its LocalColumns must be an
            // empty list, since Assert.Empty fails on null.
            List<LantadexAction> lActions = _api.GetActions("Shop", "Customers");

            Assert.Equal(LantadexActionType.Child, lActions[0].ActionType);
            Assert.Equal("Orders", lActions[0].ForeignTable);
            Assert.Equal(new[] { "CustomerId", "City" }, lActions[0].ForeignColumns);
            Assert.Equal(new[] { "Id", "City" }, lActions[0].LocalColumns);
            Assert.NotNull(lActions[0].Image);
            Assert.Equal(LantadexActionType.CustomButton, lActions[1].ActionType);
            Assert.Equal("Greet", lActions[1].Caption);
            Assert.Empty(lActions[1].LocalColumns);
        }

        [Fact]
        public void GetChildDataGivesTheForeignRowsOfTheCurrentRow()
        {
            LantadexAction lOrders = _api.GetActions("Shop", "Customers")[0];
            DataRow lAda = _api.GetData("Shop", "Customers", "Id=1").Rows[0];

            // The Orders action matches Customers' Id and City against Orders' CustomerId and
            // City, taking the values from the current row, either a DataRow or an object. Ada's
            // own row is in Oslo, so only Lamp is expected for her. With City Bergen instead, only
            // Desk is expected. The object with just Id 2 expects its single order, 12.
            DataTable lTable = _api.GetChildData("Shop", lOrders, lAda);
            List<Order> lObjects = _api.GetChildData<Order>("Shop", lOrders, new { Id = 2 });
            List<Order> lToBergen = _api.GetChildData<Order>("Shop", lOrders, new { Id = 1, City = "Bergen" });

            Assert.Equal(new[] { "Lamp" }, lTable.Rows.Cast<DataRow>().Select(r => r["Item"]));
            Assert.Equal(12, Assert.Single(lObjects).OrderId);
            Assert.Equal("Desk", Assert.Single(lToBergen).Item);
        }

        [Fact]
        public void GetChildDataRefusesNoRowsAndCustomButtons()
        {
            List<LantadexAction> lActions = _api.GetActions("Shop", "Customers");
            DataRow lCleo = _api.GetData("Shop", "Customers", "Id=3").Rows[0];

            // Cleo, Id 3, is expected to have no orders, so the child call throws 'No data'. The
            // Greet button is not a child action, so it is refused with its own message.
            Assert.Equal("No data", Assert.Throws<Exception>(() => _api.GetChildData("Shop", lActions[0], lCleo)).Message);
            Assert.Equal("Action should be Child", Assert.Throws<Exception>(() => _api.GetChildData("Shop", lActions[1], lCleo)).Message);
        }

        [Fact]
        public void GetReportGivesHtmlImagesAndPdf()
        {
            // The server's report types 1, 2 and 3 give an HTML table, a PNG and a PDF, matching
            // Html, Images and Pdf here. Only the Html call filters, to January.
            string lHtml = (string)_api.GetReport("Shop", "Turnover", LantadexReportType.Html, "Month=January")[0];
            byte[] lImage = (byte[])_api.GetReport("Shop", "Turnover", LantadexReportType.Images, "")[0];
            MemoryStream lPdf = (MemoryStream)_api.GetReport("Shop", "Turnover", LantadexReportType.Pdf, "")[0];

            Assert.Equal("<table><tr><td>Month</td><td>Total</td></tr><tr><td>January</td><td>1200</td></tr></table>", lHtml);
            // Bytes 1 to 3 of a PNG file spell PNG.
            Assert.Equal("PNG", Encoding.ASCII.GetString(lImage, 1, 3));
            string lPdfText = Encoding.ASCII.GetString(lPdf.ToArray());
            Assert.StartsWith("%PDF-", lPdfText);
            // The PDF writes each line as a string shown with the ' operator, with cells joined by
            // two spaces. So the February row gives '(February  950) ''.
            Assert.Contains("(February  950) '", lPdfText);
        }

        [Fact]
        public void UpdateObjectReplacesOrAddsTheRow()
        {
            // The server keys each posted row on its first property, here OrderId. It replaces the
            // row where OrderId matches, so 12 becomes Chair, and adds the row where none matches,
            // so 13 is added.
            _api.UpdateObject("Shop", "Orders", "{\"OrderId\":\"12\",\"CustomerId\":\"2\",\"Item\":\"Chair\",\"Amount\":\"80\"}");
            _api.UpdateObjectEx("Shop", "Orders", "{\"OrderId\":\"13\",\"CustomerId\":\"4\",\"Item\":\"Vase\",\"Amount\":\"25\"}");

            Assert.Equal("Chair", _api.GetData("Shop", "Orders", "OrderId=12").Rows[0]["Item"]);
            Assert.Equal("Vase", _api.GetData("Shop", "Orders", "CustomerId=4").Rows[0]["Item"]);
            Assert.Equal(4, _api.GetData("Shop", "Orders", "").Rows.Count);
        }

        [Fact]
        public void UpdateObjectThrowsTheServersError()
        {
            // The server puts 'ERROR: ' before its messages, hence Contains.
            Assert.Contains("Unknown object Invoices", Assert.Throws<Exception>(() => _api.UpdateObject("Shop", "Invoices", "{\"Id\":\"1\"}")).Message);
            // Text that is not JSON cannot become rows, and ThrowsAny accepts whatever exception
            // type results.
            Assert.ThrowsAny<Exception>(() => _api.UpdateObjectEx("Shop", "Orders", "not json"));
        }

        [Fact]
        public void GetObjectDefGivesNameTypeAndColumns()
        {
            // The columns are the property names of the object's first row, in order. An object
            // with no rows gives an empty list.
            JObject lDefinition = JObject.Parse(_api.GetObjectDefAsJson("Shop", "Turnover"));

            Assert.Equal("Turnover", (string)lDefinition["Name"]);
            Assert.Equal("Report", (string)lDefinition["Type"]);
            Assert.Equal(new[] { "Month", "Total" }, lDefinition["Columns"].Values<string>());
        }

        [Fact]
        public void ExecuteFunctionGivesEachResultType()
        {
            List<LantadexFunctionParam> lOslo = new List<LantadexFunctionParam> { new LantadexFunctionParam { Name = "City", Value = "Oslo" } };
            List<LantadexFunctionParam> lAda = new List<LantadexFunctionParam> { new LantadexFunctionParam { Name = "Name", Value = "Ada" } };

            // Each function's result template has its {Name} parts filled from the params. A
            // result starting with 'DATA:' names an object whose rows, filtered by the same params
            // (City=Oslo for Find), come back as ContentObjects.
            LantadexFunctionResult lMap = _api.ExecuteFunction("Shop", "Locate", lOslo);
            LantadexFunctionResult lBrowse = _api.ExecuteFunction("Shop", "Website", lAda);
            LantadexFunctionResult lData = _api.ExecuteFunction("Shop", "Find", lOslo);
            LantadexFunctionResult lMessage = _api.ExecuteFunction("Shop", "Hello", lAda);

            Assert.Equal(new[] { "City" }, _api.GetFunctionParams("Shop", "Locate"));
            Assert.Equal(LantadexFunctionResultType.Map, lMap.ResultType);
            Assert.Equal("Oslo", lMap.Content);
            Assert.Equal(LantadexFunctionResultType.Browse, lBrowse.ResultType);
            Assert.Equal("https://www.example.org/Ada", lBrowse.Content);
            Assert.Equal(LantadexFunctionResultType.Data, lData.ResultType);
            Assert.Equal(new[] { "Ada", "Cleo" }, lData.ContentObjects.Select(o => (string)((JObject)o)["Name"]));
            Assert.Equal(LantadexFunctionResultType.Message, lMessage.ResultType);
            Assert.Equal("Hello Ada", lMessage.Content);
        }

        [Fact]
        public void ExecuteCustomButtonFillsItsResultFromTheObjectAndParams()
        {
            // this object's base64 holds a '/', which the server reads past
            object lCurrent = new { Name = "Ada", City = "Oslo", Note = "Any news?" };
            List<LantadexFunctionParam> lParams = new List<LantadexFunctionParam> { new LantadexFunctionParam { Name = "Greeting", Value = "Hi" } };

            // The button's template is filled from the current object's properties and then from
            // the params, and a param wins over a property with the same name. So Greeting=Hi,
            // with Name Ada, City Oslo and the Note, gives 'Hi Ada in Oslo, Any news?'.
            LantadexFunctionResult lResult = _api.ExecuteCustomButton("Shop", "Customers", lCurrent, "Greet", lParams);

            Assert.Equal(new[] { "Greeting" }, _api.GetCustomButtonParams("Shop", "Customers", "Greet"));
            Assert.Equal(LantadexFunctionResultType.Message, lResult.ResultType);
            Assert.Equal("Hi Ada in Oslo, Any news?", lResult.Content);
        }
    }
}
