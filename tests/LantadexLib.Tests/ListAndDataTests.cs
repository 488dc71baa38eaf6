/*
 * Checks the user, listing and row calls of LantadexAPI: the rights in a user's info, the project,
 * object and dashboard lists with their images and types, and rows fetched into a DataTable or
 * into typed objects. It also checks the failures for a wrong password and an unknown project.
 * Customer gives GetDataAsObject typed properties, so the tests can see each value converted.
 */
using System;
using System.Data;
using System.Linq;
using System.Net;
using Xunit;

namespace TelnoRex.Tests
{
    public class ListAndDataTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// Its properties are named as the Customers columns, so Id, Active, Joined and Photo show
        /// int, bool, DateTime and byte[] values coming back.
        /// </summary>
        public class Customer
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public bool Active { get; set; }
            public DateTime Joined { get; set; }
            public byte[] Photo { get; set; }
        }

        private ServerFixture _server;

        public ListAndDataTests(ServerFixture aServer)
        {
            _server = aServer;
        }

        [Fact]
        public void UserInfoGivesTheCallersRights()
        {
            // Api() with no arguments is admin, who holds every right; guest holds none of them.
            LantadexUserInfo lAdmin = _server.Api().GetUserInfo();
            LantadexUserInfo lGuest = _server.Api("guest", "guest").GetUserInfo();

            Assert.Equal("admin", lAdmin.Username);
            Assert.True(lAdmin.Superuser && lAdmin.AiReports && lAdmin.AiAssistant && lAdmin.AiScanner && lAdmin.AiImages && lAdmin.AiTranscription);
            Assert.Equal("guest", lGuest.Username);
            Assert.False(lGuest.Superuser || lGuest.AiReports || lGuest.AiAssistant || lGuest.AiScanner || lGuest.AiImages || lGuest.AiTranscription);
        }

        [Fact]
        public void ListProjectsGivesNamesAndImages()
        {
            var lProjects = _server.Api().ListProjects();

            // Projects come in the data's order. Each image is decoded from the server's 16 by 16
            // PNG, which the Width check confirms.
            Assert.Equal(new[] { "Shop", "Garden" }, lProjects.Select(p => p.Name));
            Assert.All(lProjects, p => Assert.Equal(16, p.Image.Width));
        }

        [Fact]
        public void ListObjectsGivesTypesAndCategories()
        {
            var lObjects = _server.Api().ListObjects("Shop");

            // The server sends each object as 'Type|Category|image' under its name, and ObjectType
            // is expected to follow the type text for all four kinds.
            LantadexObject lCustomers = lObjects.Single(o => o.Name == "Customers");
            Assert.Equal(LantadexObjectType.DataEntry, lCustomers.ObjectType);
            Assert.Equal("Sales", lCustomers.Category);
            Assert.NotNull(lCustomers.Image);
            Assert.Equal(LantadexObjectType.Report, lObjects.Single(o => o.Name == "Turnover").ObjectType);
            Assert.Equal(LantadexObjectType.Function, lObjects.Single(o => o.Name == "Locate").ObjectType);
            Assert.Equal(LantadexObjectType.Dashboard, lObjects.Single(o => o.Name == "Sales").ObjectType);
        }

        [Fact]
        public void ListDashboardsGivesChartTypes()
        {
            var lDashboards = _server.Api().ListDashboards("Shop");

            // Only objects of type Dashboard are listed, in the data's order. The chart comes
            // after a third '|', and Stock's chart gives None.
            Assert.Equal(new[] { "Sales", "Stock" }, lDashboards.Select(d => d.Name));
            Assert.Equal(LantadexChartType.Bar, lDashboards[0].ChartType);
            Assert.Equal(LantadexChartType.None, lDashboards[1].ChartType);
            Assert.All(lDashboards, d => Assert.Equal(LantadexObjectType.Dashboard, d.ObjectType));
        }

        [Fact]
        public void GetDataDecodesEachEncodingIntoTheColumnType()
        {
            // The filter is 'Name=Value' pairs split on commas. The trailing comma leaves an empty
            // piece that is skipped, so only the Oslo rows remain: Ada, then Cleo.
            DataTable lTable = _server.Api().GetData("Shop", "Customers", "City=Oslo,");

            Assert.Equal(new[] { "Ada", "Cleo" }, lTable.Rows.Cast<DataRow>().Select(r => r["Name"]));
            Assert.Equal(typeof(bool), lTable.Columns["Active"].DataType);
            Assert.Equal(typeof(DateTime), lTable.Columns["Joined"].DataType);
            Assert.Equal(typeof(byte[]), lTable.Columns["Photo"].DataType);
            // Joined, Photo and Active come back in their column types rather than as text.
            // Country holds the code, while the column's Namespace and Caption name the code and
            // name columns of Countries.
            Assert.Equal(new DateTime(2024, 3, 15, 10, 30, 0), lTable.Rows[0]["Joined"]);
            Assert.Equal(new byte[] { 1, 2, 3 }, lTable.Rows[0]["Photo"]);
            Assert.Equal(true, lTable.Rows[0]["Active"]);
            Assert.Equal("NO", lTable.Rows[0]["Country"]);
            Assert.Equal("Countries.Code", lTable.Columns["Country"].Namespace);
            Assert.Equal("Countries.Name", lTable.Columns["Country"].Caption);
            // Cleo's photo is null: her row keeps its columns
            Assert.Equal(DBNull.Value, lTable.Rows[1]["Photo"]);
            Assert.Equal("DK", lTable.Rows[1]["Country"]);
        }

        [Fact]
        public void GetDataAsObjectFillsTypedProperties()
        {
            // The filter leaves only Bob's row. Joined has no time part, so it compares equal to
            // midnight.
            var lCustomers = _server.Api().GetDataAsObject<Customer>("Shop", "Customers", "Name=Bob");

            Customer lBob = Assert.Single(lCustomers);
            Assert.Equal(2, lBob.Id);
            Assert.False(lBob.Active);
            Assert.Equal(new DateTime(2023, 11, 2), lBob.Joined);
            Assert.Equal(new byte[] { 4, 5, 6 }, lBob.Photo);
        }

        [Fact]
        public void WrongPasswordAndUnknownProjectThrow()
        {
            // A wrong password makes the server answer 401, and the API lets that WebException
            // through. An unknown project makes the server answer 'ERROR: Unknown project
            // Nowhere', which the API throws as a plain Exception.
            WebException lDenied = Assert.Throws<WebException>(() => _server.Api("admin", "wrong").ListProjects());
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)lDenied.Response).StatusCode);

            Exception lUnknown = Assert.Throws<Exception>(() => _server.Api().ListObjects("Nowhere"));
            Assert.Contains("Unknown project Nowhere", lUnknown.Message);
        }
    }
}
