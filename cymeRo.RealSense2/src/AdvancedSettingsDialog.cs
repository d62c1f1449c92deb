/*
 * Builds a WPF panel that shows read-only device facts and one editor per RealSense sensor option,
 * split into depth and color tabs. Each editor registers read-binding delegates that copy the
 * option's current value, and optionally its enabled state, into the control. A user edit writes
 * the new value to the option and then re-runs every read binding, so dependent controls refresh
 * at once (for example, exposure turns on or off with auto exposure). The updatingBoundControls
 * flag stops those programmatic updates from being written back. Callers fill the panel with
 * LoadDeviceInfo and InitSensorSettingsFor before Loaded fires, because Loaded picks the tab and
 * performs the first refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Intel.RealSense;

namespace cymeRo.RealSense2
{
    /// <summary>
    /// User control that shows advanced options that cannot be configured

    /// through the general dialog.
    /// </summary>
    internal partial class AdvancedSettingsDialog : UserControl
    {
        /// <summary>
        /// Visual preset and HDR options never get a generic editor, and they do not count when
        /// deciding whether a depth or color tab is shown.
        /// </summary>
        private static readonly IReadOnlyList<Option> EXCLUDED_OPTIONS =
            new[] { Option.VisualPreset, Option.HdrSequenceSize, Option.HdrSequenceIndex, Option.HdrConditionalEnabled, Option.HdrEnabled, Option.HdrConditionalExposureThreshold, Option.HdrConditionalGainThreshold };

        /// <summary>
        /// Each delegate copies model state into one control property. They run in registration
        /// order on every refresh, and nothing is ever removed from the list.
        /// </summary>
        private readonly IList<Action> readBindings = new List<Action>();

        /// <summary>
        /// True only while UpdateBoundControls runs. The change handlers check it so that values
        /// pushed into controls are not written back to the options, which would also start a
        /// recursive refresh.
        /// </summary>
        private bool updatingBoundControls;

        public AdvancedSettingsDialog()
        {
            InitializeComponent();

            Loaded += AdvancedSettingsDialog_Loaded;
        }

        public void LoadDeviceInfo(Device device)
        {
            // Each call appends one label and value row, so rows appear in this order.
            AddReadOnlyControl(cameraInfo, "Device name", device.Info[CameraInfo.Name]);
            AddReadOnlyControl(cameraInfo, "Product ID", device.Info[CameraInfo.ProductId]);
            AddReadOnlyControl(cameraInfo, "Serial number", device.Info[CameraInfo.SerialNumber]);
            AddReadOnlyControl(cameraInfo, "Firmware version", Utils.TryGetFirmwareVersion(device).ToString());
            AddReadOnlyControl(cameraInfo, "Device path", device.Info[CameraInfo.PhysicalPort]);
        }

        public void InitSensorSettingsFor(SensorHandler sensorHandler)
        {
            if (sensorHandler.HasDepth)
            {
                // The stereo baseline is listed with the device facts as plain text, not as an
                // editor.
                if (sensorHandler.DepthOptions.TryGetValue(Option.StereoBaseline, out var baselineOption))
                {
                    AddReadOnlyControl(cameraInfo, "Depth stereo baseline (mm)", baselineOption.NoThrowValue.ToString());
                }

                // The tab is made visible only if at least one option is left after the
                // exclusions. For example, a depth sensor that offers only VisualPreset and HDR
                // options gets no options added here.
                if (sensorHandler.DepthOptions.Keys.Except(EXCLUDED_OPTIONS).Any())
                {
                    depthOptions.Visibility = Visibility.Visible;
                    AddDepthOptions(sensorHandler.DepthOptions);
                }
            }

            if (sensorHandler.HasColor && sensorHandler.ColorOptions.Keys.Except(EXCLUDED_OPTIONS).Any())
            {
                colorOptions.Visibility = Visibility.Visible;
                AddColorOptions(sensorHandler.ColorOptions);
            }
        }

        private void AddDepthOptions(IReadOnlyDictionary<Option, RSOption> options)
        {
            #pragma warning disable SA1009 // Closing parenthesis must be spaced correctly

            // Rows are appended in call order, so the emitter switch sits directly above laser
            // power. The returned option is captured by the enabled check below.
            var emitterEnabled = TryAddAndBindAutoControl(
                depthOptionsGrid,
                options,
                Option.EmitterEnabled);

            TryAddAndBindAutoControl(
                depthOptionsGrid,
                options,
                Option.LaserPower,
                () => emitterEnabled == null || emitterEnabled.NoThrowValue == 1);

            var autoExposure = TryAddAndBindAutoControl(
                depthOptionsGrid,
                options,
                Option.EnableAutoExposure);

            TryAddAndBindAutoControl(
                depthOptionsGrid,
                options,
                Option.Exposure,
                () => !(autoExposure?.NoThrowValue > 0));

            TryAddAndBindAutoControl(
                depthOptionsGrid,
                options,
                Option.AutoExposurePriority,
                () => autoExposure != null && autoExposure.NoThrowValue > 0);

            TryAddAndBindAutoControl(
                depthOptionsGrid,
                options,
                Option.AutoExposureMode,
                () => autoExposure != null && autoExposure.NoThrowValue > 0);

            TryAddAndBindAutoControl(
                depthOptionsGrid,
                options,
                Option.AutoExposureConvergeStep,
                () => autoExposure != null && autoExposure.NoThrowValue > 0);

            // Leaves out excluded options, read-only options, and every option that already got a
            // dedicated row above, so no option appears twice.
            var restOfOptions = options.Values
                .Where(o => !EXCLUDED_OPTIONS.Contains(o.Key))
                .Where(o => !o.ReadOnly)
                .Where(o => o.Key != Option.EmitterEnabled && o.Key != Option.LaserPower)
                .Where(o => o.Key != Option.EnableAutoExposure && o.Key != Option.Exposure && o.Key != Option.AutoExposurePriority && o.Key != Option.AutoExposureMode && o.Key != Option.AutoExposureConvergeStep);

            #pragma warning restore SA1009 // Closing parenthesis must be spaced correctly

            // The remaining options follow the fixed rows, in the dictionary's enumeration order.
            AddAndBindAutoControls(depthOptionsGrid, restOfOptions);
        }

        private void AddColorOptions(IReadOnlyDictionary<Option, RSOption> options)
        {
            // Uses the same pattern as the depth tab: dependent controls capture the returned
            // option, which is null when the sensor lacks it.
            var autoExposure = TryAddAndBindAutoControl(
                colorOptionsGrid,
                options,
                Option.EnableAutoExposure);

            TryAddAndBindAutoControl(
                colorOptionsGrid,
                options,
                Option.Exposure,
                () => !(autoExposure?.NoThrowValue > 0));

            TryAddAndBindAutoControl(
                colorOptionsGrid,
                options,
                Option.AutoExposurePriority,
                () => autoExposure != null && autoExposure.NoThrowValue > 0);

            TryAddAndBindAutoControl(
                colorOptionsGrid,
                options,
                Option.AutoExposureMode,
                () => autoExposure != null && autoExposure.NoThrowValue > 0);

            TryAddAndBindAutoControl(
                colorOptionsGrid,
                options,
                Option.AutoExposureConvergeStep,
                () => autoExposure != null && autoExposure.NoThrowValue > 0);

            TryAddAndBindAutoControl(
                colorOptionsGrid,
                options,
                Option.BacklightCompensation);

            var autoWhiteBalance = TryAddAndBindAutoControl(
                colorOptionsGrid,
                options,
                Option.EnableAutoWhiteBalance);

            TryAddAndBindAutoControl(
                colorOptionsGrid,
                options,
                Option.WhiteBalance,
                () => !(autoWhiteBalance?.NoThrowValue > 0));

            // Removes the options added explicitly above, so each one gets a single row.
            var restOfOptions = options.Values
                .Where(o => !EXCLUDED_OPTIONS.Contains(o.Key))
                .Where(o => o.Key != Option.EnableAutoExposure && o.Key != Option.Exposure && o.Key != Option.AutoExposurePriority && o.Key != Option.AutoExposureMode && o.Key != Option.AutoExposureConvergeStep)
                .Where(o => o.Key != Option.BacklightCompensation)
                .Where(o => o.Key != Option.EnableAutoWhiteBalance && o.Key != Option.WhiteBalance);

            AddAndBindAutoControls(colorOptionsGrid, restOfOptions);
        }

        private void AdvancedSettingsDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // First throws InvalidOperationException if neither tab was made visible. The refresh
            // then fills every control with the current option values, because the editors are
            // created empty.
            tabs.Items.Cast<TabItem>().First(i => i.Visibility == Visibility.Visible).IsSelected = true;
            UpdateBoundControls();
        }

        /// <summary>
        /// Returns the option so later controls can base their enabled state on it. Returns null
        /// and adds nothing when the sensor does not expose the key.
        /// </summary>
        private RSOption TryAddAndBindAutoControl(Grid parentGrid, IReadOnlyDictionary<Option, RSOption> options, Option key, Func<bool> enabledGetter = null)
        {
            if (options.TryGetValue(key, out var option))
            {
                AddAndBindAutoControl(parentGrid, option, enabledGetter);
                return option;
            }

            return null;
        }

        private void AddAndBindAutoControls(Grid parentGrid, IEnumerable<RSOption> options)
        {
            foreach (var option in options)
            {
                AddAndBindAutoControl(parentGrid, option);
            }
        }

        private void AddAndBindAutoControl(Grid parentGrid, RSOption option, Func<bool> enabledGetter = null)
        {
            FrameworkElement control;
            // Integer and float ranges share the slider editor. Any other kind throws
            // NotSupportedException, and that exception leaves InitSensorSettingsFor.
            switch (option.Kind)
            {
                case RSOptionKind.Boolean:
                    control = CreateAndBindBooleanEditor(option, enabledGetter);
                    break;
                case RSOptionKind.Enum:
                    control = CreateAndBindEnumEditor(option, enabledGetter);
                    break;
                case RSOptionKind.FloatRange:
                case RSOptionKind.IntRange:
                    control = CreateAndBindRangeEditor(option, enabledGetter);
                    break;
                default:
                    throw new NotSupportedException($"Unsupported option kind {option.Kind}");
            }

            AddControl(parentGrid, control, option.Name, option.Description);
        }

        private void AddReadOnlyControl(Grid parentGrid, string label, string value)
        {
            // Text longer than 50 characters wraps. Text longer than 200 characters, or with more
            // than 5 newlines, also scrolls. A 60-character value wraps without scrolling. A null
            // value makes both comparisons false.
            var wrapText = value?.Length > 50;
            var enableScroll = value?.Length > 200 || value?.Count(c => c == '\n') > 5;

            var control = CreateViewer(value, wrapText, enableScroll);
            AddControl(parentGrid, control, label);
        }

        private CheckBox CreateAndBindBooleanEditor(RSOption option, Func<bool> enabledGetter = null)
        {
            var editor = new CheckBox();
            // Convert.ToBoolean treats any nonzero value as checked. Unchecking writes 0 and
            // checking writes 1.
            BindCheckBox(editor, () => Convert.ToBoolean(option.NoThrowValue), isChecked => option.NoThrowValue = isChecked ? 1 : 0, enabledGetter);
            return editor;
        }

        private ComboBox CreateAndBindEnumEditor(RSOption option, Func<bool> enabledGetter = null)
        {
            var editor = new ComboBox();
            var first = true;
            // Adds one item for each value from Min to Max in steps of Step, cast to int. For
            // example, Min 0, Max 3 and Step 1 give items 0, 1, 2 and 3, each labelled by
            // GetValueDescription.
            for (var i = (int)option.Min; i <= option.Max; i += (int)option.Step)
            {
                var item = new { Value = i, Description = option.GetValueDescription(i) };
                // The anonymous item type exists only inside the loop, so the member paths (nameof
                // gives "Value" and "Description") are set from the first item. If Min is greater
                // than Max, the list stays empty and the paths are never set.
                if (first)
                {
                    first = false;
                    editor.SelectedValuePath = nameof(item.Value);
                    editor.DisplayMemberPath = nameof(item.Description);
                }

                editor.Items.Add(item);
            }

            // The read binding selects the item whose Value equals the option value truncated to
            // int.
            BindComboBox(editor, () => (int)option.NoThrowValue, value => option.NoThrowValue = value, enabledGetter);
            return editor;
        }

        private FrameworkElement CreateAndBindRangeEditor(RSOption option, Func<bool> enabledGetter = null)
        {
            // Snapping to ticks keeps the slider on Minimum plus multiples of Step.
            var editor = new Slider
            {
                Minimum = option.Min,
                Maximum = option.Max,
                TickFrequency = option.Step,
                IsSnapToTickEnabled = true,
                MinWidth = 100,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 0, 0),
            };

            // The option value is rounded to 3 decimals before it is pushed into the slider. The
            // enabled binding applies to the slider only, not to the number display.
            BindSlider(editor, () => Math.Round(option.NoThrowValue, 3), value => option.NoThrowValue = (float)value, enabledGetter);

            var viewer = new TextBlock
            {
                MinWidth = 30,
                Margin = new Thickness(5, 2, 5, 2),
            };

            // A one-way binding keeps the text display in step with the slider, including values
            // set by read bindings.
            viewer.SetBinding(
                TextBlock.TextProperty,
                new Binding
                {
                    Source = editor,
                    Path = new PropertyPath(Slider.ValueProperty),
                    Mode = BindingMode.OneWay,
                });

            // The caller applies the Field style to this StackPanel, not to the slider.
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new Border
                    {
                        Style = (Style)this.FindResource("FieldTextBorder"),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = viewer,
                    },
                    editor,
                },
            };
        }

        private FrameworkElement CreateViewer(string value, bool wrapText = false, bool enableScroll = false)
        {
            // Produces a bordered, read-only TextBlock. When scrolling is requested, it is wrapped
            // in a ScrollViewer capped at 100 units high.
            UIElement viewer = new TextBlock
            {
                Text = value,
                TextWrapping = wrapText ? TextWrapping.Wrap : TextWrapping.NoWrap,
                Margin = new Thickness(5, 2, 5, 2),
            };

            if (enableScroll)
            {
                viewer = new ScrollViewer
                {
                    Content = viewer,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    MaxHeight = 100,
                };
            }

            return new ContentControl
            {
                Content = new Border
                {
                    Style = (Style)FindResource("FieldTextBorder"),
                    Child = viewer,
                },
            };
        }

        /// <summary>
        /// Appends a new grid row holding the label and the control, so rows stack in call order.
        /// Every control gets the Field style.
        /// </summary>
        private void AddControl(Grid parentGrid, FrameworkElement control, string label, string toolTip = null)
        {
            control.Style = (Style)FindResource("Field");

            var labelCtl = new Label
            {
                Content = label,
            };

            // A tooltip is set only when the description is non-empty and differs from the label
            // text, and it still shows on a disabled label.
            if (!string.IsNullOrEmpty(toolTip) && toolTip != label)
            {
                labelCtl.ToolTip = toolTip;
                ToolTipService.SetShowOnDisabled(labelCtl, true);
            }

            // The new row's index is the row count before the add. For example, the fourth call
            // puts its controls in row 3.
            var rowIndex = parentGrid.RowDefinitions.Count;
            parentGrid.RowDefinitions.Add(new RowDefinition());

            Grid.SetRow(labelCtl, rowIndex);
            parentGrid.Children.Add(labelCtl);

            Grid.SetRow(control, rowIndex);
            parentGrid.Children.Add(control);
        }

        private void BindCheckBox(CheckBox checkBox, Func<bool> getter, Action<bool> setter, Func<bool> enabledGetter = null)
        {
            // Registers the value read binding before any enabled binding, so the value is set
            // first on each refresh.
            readBindings.Add(() => checkBox.IsChecked = getter());

            // Checked and Unchecked are separate events. Each writes to the option and then
            // refreshes all controls so dependents update.
            checkBox.Checked += (_, __) =>
            {
                if (!updatingBoundControls)
                {
                    setter(true);
                    UpdateBoundControls();
                }
            };

            checkBox.Unchecked += (_, __) =>
            {
                if (!updatingBoundControls)
                {
                    setter(false);
                    UpdateBoundControls();
                }
            };

            if (enabledGetter != null)
            {
                BindIsEnabled(checkBox, enabledGetter);
            }
        }

        private void BindComboBox(ComboBox comboBox, Func<int> getter, Action<int> setter, Func<bool> enabledGetter = null)
        {
            readBindings.Add(() => comboBox.SelectedValue = getter());

            // SelectedValue is the chosen item's Value, because SelectedValuePath was set when the
            // items were built.
            comboBox.SelectionChanged += (_, __) =>
            {
                if (!updatingBoundControls)
                {
                    setter((int)comboBox.SelectedValue);
                    UpdateBoundControls();
                }
            };

            if (enabledGetter != null)
            {
                BindIsEnabled(comboBox, enabledGetter);
            }
        }

        private void BindSlider(Slider slider, Func<double> getter, Action<double> setter, Func<bool> enabledGetter = null)
        {
            readBindings.Add(() => slider.Value = getter());

            // ValueChanged fires for every snapped step while dragging, and each one writes to the
            // option and refreshes every control.
            slider.ValueChanged += (_, __) =>
            {
                if (!updatingBoundControls)
                {
                    setter(slider.Value);
                    UpdateBoundControls();
                }
            };

            if (enabledGetter != null)
            {
                BindIsEnabled(slider, enabledGetter);
            }
        }

        /// <summary>
        /// The enabled state is re-evaluated on every refresh, as one more read binding.
        /// </summary>
        private void BindIsEnabled(UIElement element, Func<bool> enabledGetter)
        {
            readBindings.Add(() => element.IsEnabled = enabledGetter());
        }

        /// <summary>
        /// Runs all read bindings with the guard flag set, so the events they raise are ignored.
        /// The flag is cleared afterwards.
        /// </summary>
        private void UpdateBoundControls()
        {
            updatingBoundControls = true;

            foreach (var binding in readBindings)
            {
                binding();
            }

            updatingBoundControls = false;
        }
    }
}
