using MarsFramework;
using MarsFramework.Interfaces;
using Obvifen.MMS.Entities.PointsBank;
using Xunit;
using static ObnoNia.Example.Program;
using static ObnoNia.Tests.Platform;

namespace ObnoNia.Tests
{
    /// <summary>Provider calls that do not get an answer: nothing listens on BaseAddress here.</summary>
    public class TransportTests
    {
        private readonly IPointsBankImpl bank = new ObnoNiaPointBankService();

        [Fact]
        public void ServiceNotRunningGivesSubsystemException()
        {
            Assert.Equal(Code(ErrorFields.SUBSYTEM_EXCEPTION),
                ((PointBalanceSearchResult)Call(bank, "PointBalance", "AUTH-ADA")).status.StatusCode);
        }
    }
}
