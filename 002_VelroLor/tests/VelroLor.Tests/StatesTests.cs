using System;
using Xunit;

namespace VelroLor.Tests
{
    /// <summary>
    /// The flag rules behind the tray state. States' static constructor loads the icons and asks
    /// for the system's icon size, which under Mono needs an X display (xvfb-run).
    /// </summary>
    public class StatesTests
    {
        [Fact]
        public void TheAgentGoingAwayTurnsAnOnlineStateOffline()
        {
            TrayState online = TrayState.OnlineFlag | TrayState.InfectedFlag | TrayState.Running;

            TrayState offline = States.AddFlag(States.RemoveFlag(online, TrayState.OnlineFlag), TrayState.OfflineFlag);

            Assert.Equal(TrayState.OfflineFlag | TrayState.InfectedFlag | TrayState.Running, offline);
            Assert.Equal(TrayState.Running, offline.GetPureState());
            Assert.NotNull(States.GetIconForState(offline));
        }

        [Fact]
        public void AFlagThatHoldsAValueIsRejected()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => States.AddFlag(TrayState.Initial, TrayState.OnlineFlag | TrayState.Running));
            Assert.Throws<ArgumentOutOfRangeException>(() => States.RemoveFlag(TrayState.Initial, TrayState.AttentionRequired));
        }
    }
}
