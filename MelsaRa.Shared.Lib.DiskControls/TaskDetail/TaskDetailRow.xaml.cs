/*
 * A WPF detail row that shows its value either as read-only text or as an editable box, chosen by
 * IsValueEditable. Editing follows a fixed cycle: OnGotFocus records Value as the baseline, then
 * LostFocus or Enter runs CommitEdit, while Escape restores the baseline text before focus leaves.
 * CommitEdit writes Value and raises ValueCommitted only when the text actually changed.
 * Separately, Label and TrailingValue changes keep HasLabel and HasTrailingValue up to date, and
 * turning ShowDivider off trims the top of RowMargin.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.Shared.Lib.DiskControls.TaskDetail
{
    /// <summary>
    /// Generic icon-label-value detail row. Every task page's secondary info points share this
    /// <c>Glyph / Label / Value / TrailingLabel / TrailingValue / ActionContent</c> shape so the
    /// host can stack them in whatever order it needs.
    /// </summary>
    public partial class TaskDetailRow : UserControl
    {
        public static readonly DependencyProperty GlyphProperty =
            DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(TaskDetailRow),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty IconTemplateProperty =
            DependencyProperty.Register(nameof(IconTemplate), typeof(DataTemplate), typeof(TaskDetailRow),
                new PropertyMetadata(null));

        /// <summary>
        /// A whitespace-only label counts as absent for HasLabel.
        /// </summary>
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register(nameof(Label), typeof(string), typeof(TaskDetailRow),
                new PropertyMetadata(string.Empty, OnLabelChanged));

        public static readonly DependencyProperty HasLabelProperty =
            DependencyProperty.Register(nameof(HasLabel), typeof(bool), typeof(TaskDetailRow),
                new PropertyMetadata(false));

        /// <summary>
        /// Binds two-way by default, so the assignment in CommitEdit reaches a bound source without
        /// the host writing Mode=TwoWay.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(string), typeof(TaskDetailRow),
                new FrameworkPropertyMetadata(String.Empty,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty ValueToolTipProperty =
            DependencyProperty.Register(nameof(ValueToolTip), typeof(string), typeof(TaskDetailRow),
                new PropertyMetadata(null));

        /// <summary>
        /// Defaults to false, and the callback runs only on a change. Until IsValueEditable is
        /// first set true, ValueEdit and ValueText keep whatever visibility the XAML declares.
        /// </summary>
        public static readonly DependencyProperty IsValueEditableProperty =
            DependencyProperty.Register(nameof(IsValueEditable), typeof(bool), typeof(TaskDetailRow),
                new PropertyMetadata(false, OnIsValueEditableChanged));

        public static readonly DependencyProperty TrailingLabelProperty =
            DependencyProperty.Register(nameof(TrailingLabel), typeof(string), typeof(TaskDetailRow),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// Only TrailingValue drives HasTrailingValue; TrailingLabel has no flag of its own.
        /// </summary>
        public static readonly DependencyProperty TrailingValueProperty =
            DependencyProperty.Register(nameof(TrailingValue), typeof(string), typeof(TaskDetailRow),
                new PropertyMetadata(string.Empty, OnTrailingValueChanged));

        public static readonly DependencyProperty HasTrailingValueProperty =
            DependencyProperty.Register(nameof(HasTrailingValue), typeof(bool), typeof(TaskDetailRow),
                new PropertyMetadata(false));

        public static readonly DependencyProperty ActionContentProperty =
            DependencyProperty.Register(nameof(ActionContent), typeof(object), typeof(TaskDetailRow),
                new PropertyMetadata(null));

        /// <summary>
        /// Whether the row shows its divider; turning it off drops the row's top gap.
        /// </summary>
        public static readonly DependencyProperty ShowDividerProperty =
            DependencyProperty.Register(nameof(ShowDivider), typeof(bool), typeof(TaskDetailRow),
                new PropertyMetadata(true, OnShowDividerChanged));

        /// <summary>
        /// The default top gap is 12; OnShowDividerChanged may replace it with a local value whose
        /// top is 0.
        /// </summary>
        public static readonly DependencyProperty RowMarginProperty =
            DependencyProperty.Register(nameof(RowMargin), typeof(Thickness), typeof(TaskDetailRow),
                new PropertyMetadata(new Thickness(0, 12, 0, 0)));

        /// <summary>
        /// Raised after both Value and the baseline are updated, so handlers read the committed
        /// text from Value.
        /// </summary>
        public event EventHandler? ValueCommitted;

        /// <summary>
        /// The baseline for change detection and for Escape. It is refreshed on every GotFocus that
        /// reaches the row and after each commit.
        /// </summary>
        private string _valueBeforeEdit = string.Empty;

        public TaskDetailRow()
        {
            InitializeComponent();
        }

        public string Glyph
        {
            get => (string)GetValue(GlyphProperty);
            set => SetValue(GlyphProperty, value);
        }

        public DataTemplate? IconTemplate
        {
            get => (DataTemplate?)GetValue(IconTemplateProperty);
            set => SetValue(IconTemplateProperty, value);
        }

        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public bool HasLabel
        {
            get => (bool)GetValue(HasLabelProperty);
            private set => SetValue(HasLabelProperty, value);
        }

        private static void OnLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TaskDetailRow self)
            {
                self.HasLabel = !string.IsNullOrWhiteSpace(e.NewValue as string);
            }
        }

        public string Value
        {
            get => (string)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public string? ValueToolTip
        {
            get => (string?)GetValue(ValueToolTipProperty);
            set => SetValue(ValueToolTipProperty, value);
        }

        public bool IsValueEditable
        {
            get => (bool)GetValue(IsValueEditableProperty);
            set => SetValue(IsValueEditableProperty, value);
        }

        public string TrailingLabel
        {
            get => (string)GetValue(TrailingLabelProperty);
            set => SetValue(TrailingLabelProperty, value);
        }

        public string TrailingValue
        {
            get => (string)GetValue(TrailingValueProperty);
            set => SetValue(TrailingValueProperty, value);
        }

        public bool HasTrailingValue
        {
            get => (bool)GetValue(HasTrailingValueProperty);
            private set => SetValue(HasTrailingValueProperty, value);
        }

        public object? ActionContent
        {
            get => GetValue(ActionContentProperty);
            set => SetValue(ActionContentProperty, value);
        }

        public bool ShowDivider
        {
            get => (bool)GetValue(ShowDividerProperty);
            set => SetValue(ShowDividerProperty, value);
        }

        public Thickness RowMargin
        {
            get => (Thickness)GetValue(RowMarginProperty);
            set => SetValue(RowMarginProperty, value);
        }

        private static void OnIsValueEditableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TaskDetailRow self)
            {
                return;
            }

            var editable = (bool)e.NewValue;
            self.ValueEdit.Visibility = editable ? Visibility.Visible : Visibility.Collapsed;
            self.ValueText.Visibility = editable ? Visibility.Collapsed : Visibility.Visible;
        }

        private static void OnTrailingValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TaskDetailRow self)
            {
                self.HasTrailingValue = !string.IsNullOrWhiteSpace(self.TrailingValue);
            }
        }

        private static void OnShowDividerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TaskDetailRow self)
            {
                return;
            }

            // A row without a divider drops its top gap.
            if (!(bool)e.NewValue)
            {
                // Only the change to false is handled: (0,12,0,0) becomes (0,0,0,0), keeping left,
                // right and bottom. Setting ShowDivider back to true does not restore the 12, and
                // a RowMargin assigned after the change keeps its top.
                if (self.RowMargin.Top > 0)
                {
                    self.RowMargin = new Thickness(self.RowMargin.Left, 0, self.RowMargin.Right, self.RowMargin.Bottom);
                }
            }
        }

        /// <summary>
        /// Clicking or tabbing away commits the same way Enter does, but without the focus handoff.
        /// </summary>
        private void ValueEdit_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitEdit();
        }

        // Enter commits and releases focus; Escape restores the value captured on entry.
        private void ValueEdit_KeyDown(object sender, KeyEventArgs e)
        {
            // CommitEdit runs before focus moves. The LostFocus that follows then finds the text
            // equal to the new baseline and does not raise ValueCommitted a second time.
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                CommitEdit();
                ReleaseEditFocus();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // The text must be reset before focus leaves. The LostFocus that ReleaseEditFocus
                // triggers runs CommitEdit, which would otherwise commit the abandoned text.
                ValueEdit.Text = _valueBeforeEdit;
                ReleaseEditFocus();
            }
        }

        // Hand focus back to the row itself, then clear keyboard focus so the edit is left.
        private void ReleaseEditFocus()
        {
            // A UserControl is not focusable by default, and Focus() returns false on a
            // non-focusable element, so Focusable is switched on first; it stays on afterwards.
            Focusable = true;
            Focus();
            Keyboard.ClearFocus();
        }

        /// <summary>
        /// GotFocus bubbles, so this runs when ValueEdit gains focus as well as when the row itself
        /// does. A null Value becomes an empty baseline.
        /// </summary>
        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);
            _valueBeforeEdit = Value ?? string.Empty;
        }

        private void CommitEdit()
        {
            // A null Text is treated as empty so the comparison below never sees null.
            var newValue = ValueEdit.Text ?? string.Empty;
            // The comparison is ordinal and case-sensitive, so changing only letter case still
            // counts as an edit.
            if (string.Equals(newValue, _valueBeforeEdit, StringComparison.Ordinal)) return;

            Value = newValue;
            // Moving the baseline to the committed text means a later LostFocus with unchanged
            // text does nothing.
            _valueBeforeEdit = newValue;

            ValueCommitted?.Invoke(this, EventArgs.Empty);
        }
    }
}
