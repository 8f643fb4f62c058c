/*
 * An ItemsControl that creates no UI Automation peer, exposing nothing to automation clients.
 */
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace AionDPS.Ui;

public sealed class QuietItemsControl : ItemsControl
{
    protected override AutomationPeer? OnCreateAutomationPeer() => null;
}
