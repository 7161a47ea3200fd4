using System;
using System.Linq;
using DorteTro;
using Xunit;

namespace Securite.Tests
{
    public class CoffreTests
    {
        static string H(byte[] b) { return string.Concat(b.Select(x => x.ToString("x2"))); }

        [Fact]
        public void Argon2idDonneLeVecteurRfc9106()
        {
            byte[] a = Argon2id.Deriver(Enumerable.Repeat((byte)1, 32).ToArray(), Enumerable.Repeat((byte)2, 16).ToArray(), Enumerable.Repeat((byte)3, 8).ToArray(), Enumerable.Repeat((byte)4, 12).ToArray(), 32, 3, 4, 32);
            Assert.Equal("0d640df58d78766c08c037a34a8b53c9d01ef0452d75b65eb52520e96b01e659", H(a));
        }
    }
}
