/*
 * Checks how the points-bank service reports a provider it cannot reach. With nothing on the
 * configured address, PointBalance is expected to answer the subsystem-exception status. With a
 * TCP listener on the BaseAddress port that never replies, it is expected to answer the timeout
 * status and write an error event to standard error. Console.Error is swapped for a StringWriter
 * so that event can be read, and it is restored in finally.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using MarsFramework;
using MarsFramework.Interfaces;
using Obvifen.MMS.Entities.PointsBank;
using Xunit;
using static ObnoNia.Example.Program;
using static ObnoNia.Tests.Platform;

namespace ObnoNia.Tests
{
    /// <summary>Provider calls that get no answer: the replacement is not running here.</summary>
    public class TransportTests
    {
        private readonly IPointsBankImpl bank = new ObnoNiaPointBankService();

        [Fact]
        public void ServiceNotRunningGivesSubsystemException()
        {
            Assert.Equal(Code(ErrorFields.SUBSYTEM_EXCEPTION),
                ((PointBalanceSearchResult)Call(bank, "PointBalance", "AUTH-ADA")).status.StatusCode);
        }

        [Fact]
        public void ProviderPastTimeOutGivesTimeoutAndAnErrorEvent()
        {
            // Connections land in the listener's backlog and are never answered.
            var silent = new TcpListener(IPAddress.Loopback,
                new Uri(ConfigurationManager.AppSettings["BaseAddress"]).Port);
            var log = new StringWriter();
            var standardError = Console.Error;
            try
            {
                // Starting the listener before the call lets connections succeed and then wait, so
                // the failure is a timeout rather than a refused connection.
                silent.Start();
                Console.SetError(log);

                Assert.Equal(Code(ErrorFields.TIMEOUT),
                    ((PointBalanceSearchResult)Call(bank, "PointBalance", "AUTH-ADA")).status.StatusCode);
                // The captured text must name the provider source and carry the Error mode; an
                // event at any other mode fails this check.
                Assert.Contains("ObnoNia.Points", log.ToString());
                Assert.Contains("mode=Error", log.ToString());
            }
            finally
            {
                // Restoring the real stream before stopping the listener keeps later tests from
                // writing into this test's StringWriter.
                Console.SetError(standardError);
                silent.Stop();
            }
        }
    }
}
