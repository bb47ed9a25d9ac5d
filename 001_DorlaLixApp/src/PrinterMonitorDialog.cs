/*
 * The printer monitor window (declared so the window builds; its content comes with the LAN issue).
 */
using System.Windows;
using DorlaLix.Core;

namespace DorlaLix.App;

public sealed class PrinterMonitorDialog : Window
{
    public PrinterMonitorDialog(string ip, PrinterSpeedPlan? speedPlan) { Address = ip; }
    public string Address { get; }
    public void SetSpeedPlan(PrinterSpeedPlan? plan) { }
}
