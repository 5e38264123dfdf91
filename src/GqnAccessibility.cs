/*
 * Gives assistive technology correct names and tab semantics for custom dialog controls.
 * GqnAccessibility sets accessible names and tolerates null or disposed controls.
 * GqnTabHeaderButton presents a plain button as a page tab: it reports a selectable state that
 * follows its Selected property, lets only the selected header take keyboard focus by Tab, and
 * keeps the arrow, Home and End keys for itself. Default actions requested through accessibility
 * are marshaled back to the thread that created the button before the click runs.
 */
public static class GqnAccessibility
{
    public static void SetName(System.Windows.Forms.Control control, string name)
    {
        if (control == null || control.IsDisposed) return;
        // A null name is stored as an empty string.
        control.AccessibleName = name ?? "";
    }
}

public sealed class GqnTabHeaderButton : System.Windows.Forms.Button
{
    private bool selected;
    /// <summary>
    /// Records the creating thread; PerformAccessibleClick treats any other thread as foreign and
    /// marshals back.
    /// </summary>
    private readonly int accessibilityThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;

    private sealed class TabHeaderAccessibleObject : System.Windows.Forms.Control.ControlAccessibleObject
    {
        private readonly GqnTabHeaderButton owner;
        public TabHeaderAccessibleObject(GqnTabHeaderButton owner) : base(owner) { this.owner = owner; }
        public override System.Windows.Forms.AccessibleStates State
        {
            get
            {
                // The button always reports itself as selectable, and the Selected bit is forced
                // to match owner.Selected whatever the base state reports.
                System.Windows.Forms.AccessibleStates states = base.State | System.Windows.Forms.AccessibleStates.Selectable;
                if (!owner.Selected)
                {
                    return states & ~System.Windows.Forms.AccessibleStates.Selected;
                }
                return states | System.Windows.Forms.AccessibleStates.Selected;
            }
        }
        public override void DoDefaultAction() { owner.PerformAccessibleClick(); }
    }

    public GqnTabHeaderButton()
    {
        this.AccessibleRole = System.Windows.Forms.AccessibleRole.PageTab;
        // A header becomes a tab stop only once it is selected, so Tab lands on the active header
        // only.
        this.TabStop = false;
    }

    public bool Selected
    {
        get { return selected; }
        set
        {
            // Assigning an unchanged value raises no accessibility events.
            if (selected == value) return;
            selected = value;
            this.TabStop = selected;
            // Notifications require a window handle; before one exists the new state is simply
            // reported on the next query.
            if (this.IsHandleCreated)
            {
                this.AccessibilityNotifyClients(System.Windows.Forms.AccessibleEvents.StateChange, -1);
                if (selected)
                {
                    this.AccessibilityNotifyClients(System.Windows.Forms.AccessibleEvents.Selection, -1);
                }
            }
        }
    }

    protected override bool IsInputKey(System.Windows.Forms.Keys keyData)
    {
        // Only unmodified Left, Right, Home and End are claimed, so the control receives them
        // instead of the dialog using them for navigation.
        if ((keyData & System.Windows.Forms.Keys.Modifiers) == System.Windows.Forms.Keys.None)
        {
            switch (keyData & System.Windows.Forms.Keys.KeyCode)
            {
                case System.Windows.Forms.Keys.Left:
                case System.Windows.Forms.Keys.Right:
                case System.Windows.Forms.Keys.Home:
                case System.Windows.Forms.Keys.End:
                    return true;
            }
        }
        return base.IsInputKey(keyData);
    }

    protected override System.Windows.Forms.AccessibleObject CreateAccessibilityInstance()
    {
        return new TabHeaderAccessibleObject(this);
    }

    private void PerformAccessibleClick()
    {
        if (this.IsDisposed || this.Disposing) return;

        // Assistive-technology default actions may arrive outside the windows-forms control thread.
        // Never run managed control logic from the COM/UIA worker.
        if (System.Threading.Thread.CurrentThread.ManagedThreadId != accessibilityThreadId)
        {
            // Without a handle, BeginInvoke cannot post, so the request is dropped.
            if (this.IsHandleCreated)
            {
                // The posted call re-enters this method on the owning thread, where the thread
                // check passes.
                try { this.BeginInvoke(new System.Windows.Forms.MethodInvoker(PerformAccessibleClick)); }
                catch (System.InvalidOperationException) { }
            }
            return;
        }
        // A disabled header ignores the default action.
        if (this.Enabled) PerformClick();
    }
}
