/*
 * Checks that Disposition returns 56 keys, all distinct, and that two calls in a row give
 * different orders.
 */
using System.Collections.Generic;
using System.Linq;
using DorteTro;
using Xunit;

namespace Securite.Tests
{
    public class SaisieProtegeeTests
    {
        [Fact]
        public void DispositionDonne56TouchesMelangeesAChaqueAppel()
        {
            List<string> d1 = SaisieProtegee.Disposition(), d2 = SaisieProtegee.Disposition();
            Assert.Equal(56, d1.Count);
            Assert.Equal(56, d1.Distinct().Count());
            Assert.False(d1.SequenceEqual(d2));
        }
    }
}
