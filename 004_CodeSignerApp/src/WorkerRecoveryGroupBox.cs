/*
 * Gives a GroupBox its own automation peer, so UI Automation sees a plain Group named after this
 * class whose live setting is read from the element.
 */
namespace CodeSigner.App;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

/// <summary>
/// Groups blocking recovery actions without becoming a queue-selection container. Its automation
/// peer reports a plain group whose live setting follows the element.
/// </summary>
internal sealed class WorkerRecoveryGroupBox : GroupBox
{
    protected override AutomationPeer OnCreateAutomationPeer()
        => new WorkerRecoveryGroupBoxAutomationPeer(this);
}

internal sealed class WorkerRecoveryGroupBoxAutomationPeer : FrameworkElementAutomationPeer
{
    public WorkerRecoveryGroupBoxAutomationPeer(WorkerRecoveryGroupBox owner)
        : base(owner)
    {
    }

    protected override AutomationControlType GetAutomationControlTypeCore()
        => AutomationControlType.Group;

    protected override string GetClassNameCore() => nameof(WorkerRecoveryGroupBox);

    /// <summary>
    /// Reads the owner's LiveSetting attached property on every query, so changes made in XAML or
    /// code take effect. It defaults to Off.
    /// </summary>
    protected override AutomationLiveSetting GetLiveSettingCore()
        => AutomationProperties.GetLiveSetting(Owner);
}
