/*
 * Holds one check's outcome, scoring full Max on Pass, half on Warn and zero otherwise; Max of
 * zero means unscored.
 */
using System.Net.Http;
using System.Text.Json;

namespace v2rayN.Desktop.Velrelor.Services;

public class CheckResult
{
    public string Key = "", Cat = "", Detail = "";
    public int Max;
    public CheckState State;
    public bool Scored => Max > 0;
    /// <summary>
    /// Warn halves with integer division, so Max 5 yields 2.
    /// </summary>
    public int Points => State == CheckState.Pass ? Max : State == CheckState.Warn ? Max / 2 : 0;
    public bool Done => State is CheckState.Pass or CheckState.Warn or CheckState.Fail or CheckState.Unknown;
}
