/*
 * Checks that a common-pattern password is judged not acceptable and that one from Generer is
 * accepted; Acceptable takes both the score from Evaluer and the text itself.
 */
using DorteTro;
using Xunit;

namespace Securite.Tests
{
    public class ForceMdpTests
    {
        [Fact]
        public void RefuseUnMotDePasseFaibleEtAccepteUnMotDePasseGenere()
        {
            Assert.False(ForceMdp.Acceptable(ForceMdp.Evaluer("Password123!"), "Password123!"));
            string genere = ForceMdp.Generer();
            Assert.True(ForceMdp.Acceptable(ForceMdp.Evaluer(genere), genere));
        }
    }
}
