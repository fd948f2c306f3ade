/*
 * Runs the program's entry point end to end under xUnit and checks what it prints. Each test's
 * constructor writes a three-line, tab-separated catalogue to a temp file and points STORE_CATALOG
 * at it. Run passes arguments to Main and returns the console lines, and the assertions compare
 * those lines. Between runs, tests change the static StoreContext.UserCollection and User state to
 * switch ownership and name outcomes. Dispose then restores that state, so every test starts with
 * nothing owned and one local user.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Windows.Services.Store;
using Windows.System;
using Xunit;

// The stand-ins keep static state and Main writes to the one console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs the program's own Main, as its caller starts it, on a catalogue each test writes.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private const string AppId = "9TESTAPP0000";
        /// <summary>
        /// GetTempFileName creates an empty file, and xUnit builds a new instance for each test, so
        /// no two tests share a catalogue file.
        /// </summary>
        private readonly string catalog = Path.GetTempFileName();

        public ProgramTests()
        {
            // Only the Application line has a fourth field, so both add-ons get an empty
            // ExtendedJsonData, and the app's $4.99 is what Q and D print after @PRICE=.
            File.WriteAllText(catalog,
                AppId + "\tApplication\t$4.99\t{\"tier\":1}\n" +
                "9TESTADD0001\tDurable\t$1.99\n" +
                "9TESTADD0002\tDurable\t\\500\n");
            // StoreContext's constructor reads this variable each time it is built, so a test can
            // unset it before Run to make the catalogue unreadable.
            Environment.SetEnvironmentVariable("STORE_CATALOG", catalog);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("STORE_CATALOG", null);
            File.Delete(catalog);
            // The U test sets names and empties LocalUsers; without this reset the next test would
            // see owned ids, extra properties or no user at all.
            StoreContext.UserCollection.Clear();
            User.Properties.Clear();
            User.Properties[KnownUserProperties.AccountName] = Environment.UserName;
            if (0 == User.LocalUsers.Count)
            {
                User.LocalUsers.Add(new User());
            }
        }

        /// <summary>
        /// Main's output goes to a StringWriter, and the finally block restores the console even if
        /// Main throws; RemoveEmptyEntries drops blank lines, so the tests can index lines
        /// directly.
        /// </summary>
        private static string[] Run(params string[] args)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                typeof(StoreContext).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void TooFewArgumentsIsAnArgError()
        {
            // Without a command argument, Main still closes its output with /END after the error
            // line.
            Assert.Equal(new[] { "[ERR:0]ArgError", "/END" }, Run("0", "30"));
        }

        [Fact]
        public void QueryTellsTrialFromFullLicense()
        {
            // The collection starts empty, so IsTrial is true; after AppId is added, IsTrial is
            // false and the fourth line turns into Full license.
            Assert.Equal(new[] { "@PRICE=$4.99", "Active=True", "Trial=True", "[Q:1]Trial license", "/END" }, Run("0", "30", "Q"));
            StoreContext.UserCollection.Add(AppId);
            Assert.Equal("[Q:2]Full license", Run("0", "30", "Q")[3]);
        }

        [Fact]
        public void QueryWithoutStoreIsAnExtendedError()
        {
            // A null path makes File.ReadAllLines throw, so storeError is set and the query
            // reports ExtendedError followed by that message.
            Environment.SetEnvironmentVariable("STORE_CATALOG", null);
            var lines = Run("0", "30", "Q");
            Assert.StartsWith("[Q:0]ExtendedError: ", lines[0]);
            Assert.Equal("/END", lines[1]);
        }

        [Fact]
        public void DataAddsTheExtendedJson()
        {
            Assert.Equal(new[] { "@PRICE=$4.99", "Active=True", "Trial=True", "[Q:1]Trial license", "{\"tier\":1}", "/END" }, Run("0", "30", "D"));
        }

        [Fact]
        public void PurchaseOnlyWhileOnTrial()
        {
            Assert.Equal(new[] { "...", "Active=True", "Trial=True", "[P:4]NotPurchased", "/END" }, Run("0", "30", "P"));
            StoreContext.UserCollection.Add(AppId);
            // Once AppId is owned, StoreProduct.RequestPurchaseAsync returns AlreadyPurchased, and
            // the test expects Main to print it as AlreadyBought.
            Assert.Equal(new[] { "...", "Active=True", "Trial=False", "[P:8]AlreadyBought", "/END" }, Run("0", "30", "P"));
        }

        [Fact]
        public void FullPurchaseIsRequested()
        {
            Assert.Equal(new[] { "...", "[F:4]NotPurchased", "/END" }, Run("0", "30", "F"));
        }

        [Fact]
        public void AddOnPurchaseTellsEachOutcome()
        {
            Assert.Equal(new[] { "[I:3]NotPurchased", "/END" }, Run("0", "30", "I", "9TESTADD0001"));
            StoreContext.UserCollection.Add("9TESTADD0001");
            Assert.Equal(new[] { "[I:1]AlreadyPurchased", "/END" }, Run("0", "30", "I", "9TESTADD0001"));
            // StoreContext.RequestPurchaseAsync finds no product with this id and returns an
            // ExtendedError rather than a status.
            Assert.StartsWith("[I:0]ExtendedError: ", Run("0", "30", "I", "9TESTNONE000")[0]);
        }

        [Fact]
        public void AddOnsComeAsOneJsonObject()
        {
            StoreContext.UserCollection.Add("9TESTADD0002");
            // 9TESTNONE000 is not in the catalogue, so GetStoreProductsAsync leaves it out and no
            // SKU_ key should appear for it.
            var lines = Run("0", "30", "J", "9TESTADD0001", "0", "9TESTADD0002", "1", "9TESTNONE000", "0");
            // The lines are joined back together so the whole output parses as one JSON object,
            // whose END key carries the closing /END.
            var json = JsonDocument.Parse(string.Join("\n", lines)).RootElement;
            Assert.Equal("[J:8]Succeeded", json.GetProperty("result").GetString());
            Assert.Equal("$1.99", json.GetProperty("SKU_9TESTADD0001").GetProperty("Price").GetString());
            Assert.Equal(0, json.GetProperty("SKU_9TESTADD0001").GetProperty("Active").GetInt32());
            Assert.Equal("¥500", json.GetProperty("SKU_9TESTADD0002").GetProperty("Price").GetString());
            Assert.Equal(1, json.GetProperty("SKU_9TESTADD0002").GetProperty("Active").GetInt32());
            Assert.False(json.TryGetProperty("SKU_9TESTNONE000", out _));
            Assert.Equal("/END", json.GetProperty("END").GetString());
        }

        [Fact]
        public void AddOnsWithoutIdsAreRefused()
        {
            Assert.Equal(new[] { "[J:7]NoStoreIds", "/END" }, Run("0", "30", "J"));
        }

        [Fact]
        public void UserNameFallsBackInOrder()
        {
            Assert.Equal(new[] { "[U:0]AccountName", "User=" + Environment.UserName, "/END" }, Run("0", "30", "U"));
            User.Properties[KnownUserProperties.AccountName] = "";
            User.Properties[KnownUserProperties.DisplayName] = "Display";
            Assert.Equal(new[] { "[U:1]DisplayName", "User=Display", "/END" }, Run("0", "30", "U"));
            User.Properties[KnownUserProperties.DisplayName] = "";
            User.Properties[KnownUserProperties.LastName] = "Last";
            User.Properties[KnownUserProperties.FirstName] = "First";
            Assert.Equal(new[] { "[U:2]LastName+FirstName", "User=Last First", "/END" }, Run("0", "30", "U"));
            User.Properties[KnownUserProperties.LastName] = "";
            User.Properties[KnownUserProperties.FirstName] = "";
            // With all names empty the test expects a single space after User=, and with no local
            // users it expects nothing after User=.
            Assert.Equal(new[] { "[U:3]Nothing", "User= ", "/END" }, Run("0", "30", "U"));
            User.LocalUsers.Clear();
            Assert.Equal(new[] { "[U:3]Nothing", "User=", "/END" }, Run("0", "30", "U"));
        }

        [Fact]
        public void WindowClassNameRunsAsWithNoWindow()
        {
            // Initialize ignores the handle it is given, so a window class name in place of 0
            // should give identical output.
            Assert.Equal(Run("0", "30", "Q"), Run("SomeWindowClass", "30", "Q"));
        }
    }
}
