/*
 * Decides whether SMBIOS product strings name a supported platform by matching them against a
 * fixed list of name fragments. Only the product test can pass; the corporation and additional
 * tests always return false.
 */
using System.Collections.Generic;
using System.Linq;
using Intel.Unite.Common.Extensions;
using Intel.Unite.Common.Logging;
using Intel.Unite.Windows.Core.Context;
using Intel.Unite.Windows.Core.VproAndPlatformCheck;

namespace Intel.Unite.PlatformCheck
{
    internal class Bdk9S4CuChecker : IChecker
    {
        private readonly CoreRuntimeContext _coreRuntimeContext;

        private string[] Products { get; set; }

        public Bdk9S4CuChecker(CoreRuntimeContext coreRuntimeContext)
        {
            Products = new[] { "LENOVO THINKCENTRE"};

            _coreRuntimeContext = coreRuntimeContext;
        }

        public bool CheckCorporation(string corp)
        {
            return false;
        }

        public bool CheckProduct(List<string> products)
        {
            // Case-insensitive substring match, e.g. "Lenovo ThinkCentre M720q" matches; an empty
            // list returns false.
            return products.Any(x => Products.Any(y => x.Contains(y, System.StringComparison.InvariantCultureIgnoreCase)));
        }

        public bool AdditionalCheck(List<string> items)
        {
            return false;
        }
    }
}
