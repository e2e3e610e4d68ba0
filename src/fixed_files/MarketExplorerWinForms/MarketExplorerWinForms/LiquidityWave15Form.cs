/*
 * Declares a sealed partial form's public caption constant, a relative API path, and its mutable
 * state fields.
 */
using System;
using System.Text.Json;
using System.Windows.Forms;
namespace MarketExplorerWinForms;
public sealed partial class LiquidityWave15Form:Form
{
    public const string Caption="راصد موجات السيولة 15 دقيقة";
    /// <summary>
    /// This path is relative, so it must be combined with a base address before any request.
    /// </summary>
    private const string Watcher="api/market/monitor-tools/";
    private DateTime signalDay;
    private (string,DateTime,long)? lastAlert;
    private bool loading;
    private bool closing;
}
