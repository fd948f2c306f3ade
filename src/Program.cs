/*
 * A console helper for the Microsoft Store: it takes a window handle or window class name, a
 * timeout in seconds, a command letter and optional Store IDs from the command line. It runs one
 * Store or user query and writes bracketed status tags such as "[Q:2]" to standard output for the
 * calling process to read. Main parses the arguments and starts either StoreCheckMulti (command
 * "J") or StoreCheck (every other letter), then blocks on the task for at most the timeout. Each
 * Store call first ties a StoreContext to the given window, so any Store dialog has an owner
 * window in a desktop process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Services.Store;
using Windows.System;

/// <summary>
/// COM view of a WinRT object's window-initialization interface; the GUID must match for the cast
/// on a StoreContext to succeed, and Initialize must run before any Store call that can show UI.
/// </summary>
[ComImport]
[Guid("3E68D4BD-7135-4D10-8018-9FB6D9F33FA1")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IInitializeWithWindow
{
    void Initialize(IntPtr hwnd);
}

namespace HmStoreChecker
{
    internal class Program
    {
        /// <summary>
        /// Looks up a top-level window by class name only, since the title argument is passed as
        /// null; it gives IntPtr.Zero when no window matches.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        static void Main(string[] args)
        {
            // Any of the three required arguments missing prints the error tag and falls through
            // to "/END".
            if (args.Length < 3)
            {
                Console.WriteLine("[ERR:0]ArgError");
            }
            else
            {
                var strHwnd = args[0];
                IntPtr hwnd = IntPtr.Zero;
                // An argument starting with a digit is read as a decimal handle, one digit at a
                // time: "1234" builds 1, 12, 123, then 1234.
                if ('0' <= strHwnd[0] && strHwnd[0] <= '9')
                {
                    UInt64 ui64Hwnd = 0;
                    for (int i = 0; i < strHwnd.Length; i++)
                    {
                        ui64Hwnd *= 10;
                        ui64Hwnd += (UInt64)(strHwnd[i] - '0');
                    }
                    // A parsed value of zero leaves hwnd as IntPtr.Zero.
                    if (0 != ui64Hwnd)
                    {
                        hwnd = (IntPtr)ui64Hwnd;
                    }
                }
                else
                {
                    // Any other first argument is taken as a window class name.
                    hwnd = FindWindow(strHwnd, null);
                }

                int nSeconds = 0;
                var strSeconds = args[1];
                // The seconds are parsed the same way as the handle: "30" gives 3, then 30.
                for (int i = 0; i < strSeconds.Length; i++)
                {
                    nSeconds *= 10;
                    nSeconds += strSeconds[i] - '0';
                }
                // Zero, which also results from an empty argument, is replaced by 900 seconds.
                if (0 == nSeconds)
                {
                    nSeconds = 900;
                }
                var strCommand = args[2];

                // "J" needs at least one Store ID, so it is checked before the other commands and
                // needs four or more arguments.
                if ("J" == strCommand)
                {
                    if (4 <= args.Length)
                    {
                        // Arguments after the third are read in pairs of Store ID and second
                        // value. Eight arguments leave 5 extras, so (8 - 3) / 2 = 2 pairs, and the
                        // fifth extra is dropped. Exactly four arguments give 0 pairs and empty
                        // arrays.
                        var countIds = (args.Length - 3) / 2;
                        var strStoreIds = new string[countIds];
                        var strActiveDefaults = new string[countIds];
                        for (int i = 0; i < countIds; i++)
                        {
                            strStoreIds[i] = args[3 + (i * 2)];
                            strActiveDefaults[i] = args[3 + (i * 2) + 1];
                        }
                        // The timeout is in seconds, so "30" gives a wait of 30 * 1000 = 30000 ms
                        // and the default 900 gives 15 minutes.
                        StoreCheckMulti(hwnd, strCommand, strStoreIds, strActiveDefaults).Wait(nSeconds * 1000);
                        // Returning here means Main's own "/END" line is not printed for "J"; on
                        // success the output instead ends with its own "END" key.
                        return;
                    }
                    else
                    {
                        Console.WriteLine("[J:7]NoStoreIds");
                    }
                }
                else
                {
                    // The other commands take at most one Store ID, and an empty string stands for
                    // none; only "I" reads it.
                    var strStoreId = "";
                    if (4 <= args.Length)
                    {
                        strStoreId = args[3];
                    }
                    StoreCheck(hwnd, strCommand, strStoreId).Wait(nSeconds * 1000);
                }
            }
            Console.WriteLine("/END");
        }

        /// <summary>
        /// Fetches the Durable add-ons whose Store IDs are given and prints them as one JSON object
        /// spread over several lines. The result key comes first, then one "SKU_&lt;id&gt;" entry
        /// per product, then a closing "END" key. Every product line ends in a comma, so that final
        /// key keeps the object well formed.
        /// </summary>
        private static async Task StoreCheckMulti(IntPtr hwnd, string strCommand, string[] storeIds, string[] activeDefaults)
        {
            var context = StoreContext.GetDefault();
            ((IInitializeWithWindow)(object)context).Initialize(hwnd);

            // Main only calls this method with "J", so the check always holds here.
            if ("J" == strCommand)
            {
                var itemKinds = new List<string> { "Durable" };
                var result = await context.GetStoreProductsAsync(itemKinds, storeIds);
                // A Store error prints only the error tag, with no JSON.
                if (null != result.ExtendedError)
                {
                    Console.WriteLine("[J:0]ExtendedError: " + result.ExtendedError.Message);
                }
                else
                {
                    if (null != result.Products)
                    {
                        // Output is switched to UTF-8 before the JSON is written, so currency
                        // symbols in prices reach the reader intact.
                        Console.OutputEncoding = System.Text.Encoding.UTF8;
                        Console.WriteLine("{" + "\"result\":" + "\"[J:8]Succeeded\"" + ",");
                        foreach (KeyValuePair<string, StoreProduct> kv in result.Products)
                        {
                            var strPrice = kv.Value.Price.FormattedPrice;
                            // Any backslash in the formatted price becomes "¥", so the price
                            // string written into the JSON holds no unescaped backslash.
                            strPrice = strPrice.Replace(@"\", "¥");
                            // Doubled braces are literal braces in the format string. A product
                            // with price "1.99" that the user owns prints
                            // "SKU_<id>":{"Price":"1.99","Active":1},
                            Console.WriteLine(
                                "\"SKU_{0}\":" +
                                @"{{""Price"":""{1}"",""Active"":{2}}},",
                                kv.Key,
                                strPrice,
                                kv.Value.IsInUserCollection ? "1" : "0"
                                );
                        }
                        Console.WriteLine(
                            "\"END\":\"/END\"}"
                            );
                    }
                    else
                    {
                        Console.WriteLine("[J:9]NoResullt");
                    }
                }
            }
        }

        /// <summary>
        /// Runs one command chosen by its letter and prints its tags. An unknown letter prints
        /// nothing here, so the caller sees only Main's "/END".
        /// </summary>
        private static async Task StoreCheck(IntPtr hwnd, string strCommand, string strStoreId)
        {
            var context = StoreContext.GetDefault();
            ((IInitializeWithWindow)(object)context).Initialize(hwnd);

            // "Q" reports the app's price and license: [Q:1] is an active trial, [Q:2] an active
            // full license and [Q:3] any inactive license.
            if ("Q" == strCommand)
            {
                var result = await context.GetStoreProductForCurrentAppAsync();
                if (null != result.ExtendedError)
                {
                    Console.WriteLine("[Q:0]ExtendedError: " + result.ExtendedError.Message);
                }
                else
                {
                    // The "@PRICE=" prefix marks the price line for the caller, ahead of the
                    // "Active=" and "Trial=" lines.
                    Console.WriteLine("@PRICE=" + result.Product.Price.FormattedPrice);
                    var appLicense = await context.GetAppLicenseAsync();
                    Console.WriteLine("Active=" + appLicense.IsActive);
                    Console.WriteLine("Trial=" + appLicense.IsTrial);
                    if (appLicense.IsActive)
                    {
                        if (appLicense.IsTrial)
                        {
                            Console.WriteLine("[Q:1]Trial license");
                        }
                        else
                        {
                            Console.WriteLine("[Q:2]Full license");
                        }
                    }
                    else
                    {
                        Console.WriteLine("[Q:3]Inactive license");
                    }
                }
            }
            else if ("D" == strCommand)
            {
                var result = await context.GetStoreProductForCurrentAppAsync();
                if (null != result.ExtendedError)
                {
                    Console.WriteLine("[Q:0]ExtendedError: " + result.ExtendedError.Message);
                }
                else
                {
                    Console.WriteLine("@PRICE=" + result.Product.Price.FormattedPrice);
                    var appLicense = await context.GetAppLicenseAsync();
                    Console.WriteLine("Active=" + appLicense.IsActive);
                    Console.WriteLine("Trial=" + appLicense.IsTrial);
                    if (appLicense.IsActive)
                    {
                        if (appLicense.IsTrial)
                        {
                            Console.WriteLine("[Q:1]Trial license");
                        }
                        else
                        {
                            Console.WriteLine("[Q:2]Full license");
                        }
                    }
                    else
                    {
                        Console.WriteLine("[Q:3]Inactive license");
                    }

                    Console.WriteLine(result.Product.ExtendedJsonData);
                }
            }
            else if ("P" == strCommand)
            {
                var result = await context.GetStoreProductForCurrentAppAsync();
                if (null != result.ExtendedError)
                {
                    Console.WriteLine("[P:0]ExtendedError: " + result.ExtendedError.Message);
                }
                else
                {
                    // Printed before the purchase request, which can show Store UI and take a
                    // while.
                    Console.WriteLine("...");
                    var appLicense = await context.GetAppLicenseAsync();
                    Console.WriteLine("Active=" + appLicense.IsActive);
                    Console.WriteLine("Trial=" + appLicense.IsTrial);
                    if (appLicense.IsTrial)
                    {
                        var purchaseResult = await result.Product.RequestPurchaseAsync();
                        if (null != purchaseResult.ExtendedError)
                        {
                            Console.WriteLine("[P:1]Purchase failed: ExtendedError: " + purchaseResult.ExtendedError.Message);
                        }
                        else
                        {
                            // Known purchase outcomes map to tags [P:2] to [P:6], and any other
                            // status value maps to [P:7].
                            switch (purchaseResult.Status)
                            {
                            case StorePurchaseStatus.AlreadyPurchased:
                                Console.WriteLine("[P:2]AlreadyPurchased");
                                break;
                            case StorePurchaseStatus.Succeeded:
                                Console.WriteLine("[P:3]Succeeded");
                                break;
                            case StorePurchaseStatus.NotPurchased:
                                Console.WriteLine("[P:4]NotPurchased");
                                break;
                            case StorePurchaseStatus.NetworkError:
                                Console.WriteLine("[P:5]NetworkError");
                                break;
                            case StorePurchaseStatus.ServerError:
                                Console.WriteLine("[P:6]ServerError");
                                break;
                            default:
                                Console.WriteLine("[P:7]UnknownError");
                                break;
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("[P:8]AlreadyBought");
                    }
                }
            }
            else if ("F" == strCommand)
            {
                var result = await context.GetStoreProductForCurrentAppAsync();
                if (null != result.ExtendedError)
                {
                    Console.WriteLine("[F:0]ExtendedError: " + result.ExtendedError.Message);
                }
                else
                {
                    Console.WriteLine("...");
                    var purchaseResult = await result.Product.RequestPurchaseAsync();
                    if (null != purchaseResult.ExtendedError)
                    {
                        Console.WriteLine("[F:1]Purchase failed: ExtendedError: " + purchaseResult.ExtendedError.Message);
                    }
                    else
                    {
                        switch (purchaseResult.Status)
                        {
                        case StorePurchaseStatus.AlreadyPurchased:
                            Console.WriteLine("[F:2]AlreadyPurchased");
                            break;
                        case StorePurchaseStatus.Succeeded:
                            Console.WriteLine("[F:3]Succeeded");
                            break;
                        case StorePurchaseStatus.NotPurchased:
                            Console.WriteLine("[F:4]NotPurchased");
                            break;
                        case StorePurchaseStatus.NetworkError:
                            Console.WriteLine("[F:5]NetworkError");
                            break;
                        case StorePurchaseStatus.ServerError:
                            Console.WriteLine("[F:6]ServerError");
                            break;
                        default:
                            Console.WriteLine("[F:7]UnknownError");
                            break;
                        }
                    }
                }
            }
            else if ("I" == strCommand)
            {
                var purchaseResult = await context.RequestPurchaseAsync(strStoreId);
                if (null != purchaseResult.ExtendedError)
                {
                    Console.WriteLine("[I:0]ExtendedError: " + purchaseResult.ExtendedError.Message);
                }
                else
                {
                    switch (purchaseResult.Status)
                    {
                    case StorePurchaseStatus.AlreadyPurchased:
                        Console.WriteLine("[I:1]AlreadyPurchased");
                        break;
                    case StorePurchaseStatus.Succeeded:
                        Console.WriteLine("[I:2]Succeeded");
                        break;
                    case StorePurchaseStatus.NotPurchased:
                        Console.WriteLine("[I:3]NotPurchased");
                        break;
                    case StorePurchaseStatus.NetworkError:
                        Console.WriteLine("[I:4]NetworkError");
                        break;
                    case StorePurchaseStatus.ServerError:
                        Console.WriteLine("[I:5]ServerError");
                        break;
                    default:
                        Console.WriteLine("[I:6]UnknownError");
                        break;
                    }
                }
            }
            else if ("U" == strCommand)
            {
                var users = await User.FindAllAsync(UserType.LocalUser, UserAuthenticationStatus.LocallyAuthenticated);
                var user = users.FirstOrDefault();
                // With no user found, every step is skipped and [U:3] follows.
                string userName = null == user ? null : await user.GetPropertyAsync(KnownUserProperties.AccountName) as string;
                if (!string.IsNullOrWhiteSpace(userName))
                {
                    Console.WriteLine("[U:0]AccountName");
                }
                if (null != user && string.IsNullOrWhiteSpace(userName))
                {
                    userName = await user.GetPropertyAsync(KnownUserProperties.DisplayName) as string;
                    if (!string.IsNullOrWhiteSpace(userName))
                    {
                        Console.WriteLine("[U:1]DisplayName");
                    }
                }
                if (null != user && string.IsNullOrWhiteSpace(userName))
                {
                    var lastNameObj = await user.GetPropertyAsync(KnownUserProperties.LastName);
                    var firstNameObj = await user.GetPropertyAsync(KnownUserProperties.FirstName);
                    // With both name properties null, the format yields a single space, which
                    // counts as blank, so [U:3] follows.
                    userName = string.Format("{0} {1}", lastNameObj, firstNameObj);
                    if (!string.IsNullOrWhiteSpace(userName))
                    {
                        Console.WriteLine("[U:2]LastName+FirstName");
                    }
                }
                if (string.IsNullOrWhiteSpace(userName))
                {
                    Console.WriteLine("[U:3]Nothing");
                }
                // A name that stayed null prints as "User=" with nothing after it.
                Console.WriteLine("User=" + userName);
            }
        }
    }
}
