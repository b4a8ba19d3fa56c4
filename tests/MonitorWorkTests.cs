/*
 * Checks that ReadModelName takes the text inside model(...) from a capabilities reply, and falls
 * back to the description when the reply has no model element.
 */
using DevMoong.Monitor;
using Xunit;

public class MonitorWorkTests
{
    [Fact]
    public void ModelNameIsTheReplysModelElseTheDescription()
    {
        Assert.Equal("TG2480", MonitorWork.ReadModelName("(prot(monitor)type(lcd)model(TG2480)cmds(01 02 03 07)vcp(02 10 12 D6)mccs_ver(2.1))", "Generic PnP Monitor"));
        Assert.Equal("Generic PnP Monitor", MonitorWork.ReadModelName("(prot(monitor)type(lcd)cmds(01 02 03 07)vcp(02 10 12 D6)mccs_ver(2.1))", "Generic PnP Monitor"));
    }
}
