/*
 * Provides a trigger action that moves keyboard focus to its target control when the trigger
 * fires, plus an enum of document states whose values combine as bit masks.
 */
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace ESprawozdania.Wspolne.Konwertery
{
    public class UstawFocus : TargetedTriggerAction<Control>
    {
        protected override void Invoke(object parameter)
        {
            // With no target resolved, the action does nothing.
            if (Target == null)
            {
                return;
            }
            
            Target.Focus();
        }
    }

    /// <summary>
    /// Each state has its own bit, so the named sets are bitwise ORs: AllExceptCancelled is
    /// 1+2+4+8+16 = 31, and All is 63.
    /// </summary>
    public enum EnableModeFlag
    {
        Buffer = 0b_0000_0001,
        Approved = 0b_0000_0010,
        Signing = 0b_0000_0100,
        Signed = 0b_0000_1000,
        Submitted = 0b_0001_0000,
        Cancelled = 0b_0010_0000,
        All = Buffer | Approved | Signing | Signed | Submitted | Cancelled,
        AllExceptCancelled = Buffer | Approved | Signing | Signed | Submitted,
        AllExceptApprovedSigningSignedSubmittedCancelled = Buffer,
        AllExceptCancelledSubmitted = Buffer | Approved | Signing | Signed,
        AllExceptSubmitted = Buffer | Approved | Signing | Signed | Cancelled,
    }
}
