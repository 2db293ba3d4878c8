/*
 * Matches a board's manufacturer and product strings against one fixed manufacturer name and four
 * fixed product names, using case-insensitive substring tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.Unite.Common.Extensions;
using Intel.Unite.Windows.Core.Context;
using Intel.Unite.Windows.Core.VproAndPlatformCheck;

namespace Intel.Unite.PlatformCheck
{
    internal class Xs3Da1HgChecker : IChecker
    {
        private readonly CoreRuntimeContext _coreRuntimeContext;

        #region Propertys

        private string Corp { get; set; }
        private string[] Products { get; set; }

        #endregion

        public Xs3Da1HgChecker(CoreRuntimeContext coreRuntimeContext)
        {
            Corp = "INTEL CORPORATION";
            Products = new[] {"NUC5I5MYBE", "NUC5I5MYHE", "STK2MV64CC", "D53427RKE"};
            _coreRuntimeContext = coreRuntimeContext;
        }

        /// <summary>
        /// This is a substring test, so a longer manufacturer string that contains the stored name
        /// still passes.
        /// </summary>
        public bool CheckCorporation(string corp) => corp.Contains(Corp, StringComparison.InvariantCultureIgnoreCase);

        public bool CheckProduct(List<string> products)
        {
            // Returns true when any candidate contains any of the four product names, ignoring
            // case; an empty list gives false.
            return products.Any(x => Products.Any(y => x.Contains(y, StringComparison.InvariantCultureIgnoreCase)));
        }

        /// <summary>
        /// Always returns false, whatever the items are.
        /// </summary>
        public bool AdditionalCheck(List<string> items) => false;
    }
}
