/*
 * Checks that Session.Load takes each value from the current-user key when it is present there,
 * otherwise from the local-machine key, and converts the stored strings to typed values. The test
 * loads three times: with both keys written, after the user key is removed, and after both are
 * removed. The finally block deletes both keys so the next run starts from nothing.
 */
using EvteTo.Horizon.Agent.Performance;
using Microsoft.Win32;
using Xunit;

namespace EvteTo.Horizon.Tests
{
   /// <summary>
   /// Writes the session keys that the program reads (this process's session) and removes them
   /// afterwards.
   /// </summary>
   public class SessionTests
   {
      [Fact]
      public void LoadTakesHkcuFirstFallsBackToHklmAndConvertsValues()
      {
         var session = new Session();
         // Passing false clears anything left by an earlier failed run without throwing when the
         // keys are absent.
         Registry.CurrentUser.DeleteSubKeyTree(session.CurrentUserKey, false);
         Registry.LocalMachine.DeleteSubKeyTree(session.LocalMachineKey, false);
         try
         {
            using (var user = Registry.CurrentUser.CreateSubKey(session.CurrentUserKey))
            {
               // The lowercase "blast" is expected to load as ProtocolTypes.Blast, and this user
               // value should win over the machine's "PCOIP".
               user.SetValue("ViewClient_Protocol", "blast");
               user.SetValue("ViewClient_Type", "MAC");
               user.SetValue("ViewClient_Displays.Number", "3");
               user.SetValue("ViewClient_Launch_SessionType", "Kiosk");
               user.SetValue("ViewClient_Machine_Name", "client-1");
            }
            using (var machine = Registry.LocalMachine.CreateSubKey(session.LocalMachineKey))
            {
               machine.SetValue("ViewClient_Protocol", "PCOIP");
               machine.SetValue("ViewClient_Machine_Name", "machine-wide");
               // Broker values exist only under the machine key, so they test the fallback while
               // the user key still exists.
               machine.SetValue("ViewClient_Broker_DNS_Name", "broker.example");
               machine.SetValue("ViewClient_Broker_Tunneled", "TRUE");
               machine.SetValue("ViewClient_Broker_GatewayLocation", "external");
            }

            session.Load();

            Assert.Equal(ProtocolTypes.Blast, session.Protocol);
            Assert.Equal(ClientTypes.Macos, session.Client.Type);
            Assert.Equal(3, session.Client.DisplaysNumber);
            // The assertions expect "Kiosk" to load as SessionTypes.None, and the LaunchID that
            // was never written to read as "N/A".
            Assert.Equal(SessionTypes.None, session.Client.SessionType);
            Assert.Equal("client-1", session.Client.Machine);
            Assert.Equal("N/A", session.Client.LaunchID);
            Assert.Equal("broker.example", session.Broker.DNS);
            Assert.True(session.Broker.Tunneled);
            Assert.Equal(GatewayLocationTypes.External, session.Broker.GatewayLocation);

            // With the user key gone, every value has to come from the machine key; without the
            // false argument, a missing key would throw here.
            Registry.CurrentUser.DeleteSubKeyTree(session.CurrentUserKey);
            using (var machine = Registry.LocalMachine.CreateSubKey(session.LocalMachineKey))
            {
               // "two" is not a number, so DisplaysNumber is expected to drop to 0.
               machine.SetValue("ViewClient_Displays.Number", "two");
            }
            session.Load();

            Assert.Equal(ProtocolTypes.PCoIP, session.Protocol);
            Assert.Equal("machine-wide", session.Client.Machine);
            Assert.Equal(0, session.Client.DisplaysNumber);

            // With both keys gone, Load is expected to reset Protocol to None rather than keep the
            // earlier PCoIP.
            Registry.LocalMachine.DeleteSubKeyTree(session.LocalMachineKey);
            session.Load();

            Assert.Equal(ProtocolTypes.None, session.Protocol);
         }
         finally
         {
            Registry.CurrentUser.DeleteSubKeyTree(session.CurrentUserKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(session.LocalMachineKey, false);
         }
      }
   }
}
