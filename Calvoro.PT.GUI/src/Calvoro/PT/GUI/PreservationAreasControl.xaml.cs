/*
 * Edits a list of preservation areas and keeps each area's PreservationAreaConsideration and the
 * list's visibility in step with the control's flags. Each dependency property has a change
 * callback that reruns UpdatePreservationValidationRules, and for the flags also
 * UpdateAreasVisibility, so updates happen whether a value comes from code or from a binding.
 * AddPreservationBlock adds areas; it refuses to append after a row that fails the hex check, and
 * it turns preservation on. The per-row remove label deletes areas.
 */
using Calvoro.PT.Core;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Calvoro.PT.GUI;

/// <summary>
/// Interaction logic for PreservationAreasControl.xaml
/// </summary>
public partial class PreservationAreasControl : UserControl
{
    public static readonly DependencyProperty PreservationEnabledProperty = DependencyProperty.Register("PreservationEnabled", typeof(bool), typeof(PreservationAreasControl), new PropertyMetadata(false, OnPreservationEnabledChangedCallback));
    public static readonly DependencyProperty PreservationEditEnabledProperty = DependencyProperty.Register("PreservationEditEnabled", typeof(bool?), typeof(PreservationAreasControl), new PropertyMetadata(false, OnPreservationEditEnabledChangedCallback));
    public static readonly DependencyProperty PreservationAreasProperty = DependencyProperty.Register("PreservationAreas", typeof(ObservableCollection<IPreservationAreaModel>), typeof(PreservationAreasControl), new PropertyMetadata(null, OnPreservationAreasChangedCallback));
    /// <summary>
    /// Shares the edit-enabled callback, so changing this flag also reruns the visibility update.
    /// </summary>
    internal static readonly DependencyProperty ExtendedFlashPreservationFilterEnabledProperty = DependencyProperty.Register("ExtendedFlashPreservationFilterEnabled", typeof(bool?), typeof(PreservationAreasControl), new PropertyMetadata(false, OnPreservationEditEnabledChangedCallback));

    public bool PreservationEnabled
    {
        get => (bool)GetValue(PreservationEnabledProperty);
        set
        {
            SetValue(PreservationEnabledProperty, value);
            // Runs even when the value is unchanged and the change callback does not fire; values
            // set by a binding skip this setter and are handled by the callback.
            UpdatePreservationValidationRules();
        }
    }

    public bool PreservationEditEnabled
    {
        get => (bool)GetValue(PreservationEditEnabledProperty);
        set
        {
            SetValue(PreservationEditEnabledProperty, value);
        }
    }

    public ObservableCollection<IPreservationAreaModel> PreservationAreas
    {
        get => (ObservableCollection<IPreservationAreaModel>)GetValue(PreservationAreasProperty);
        set
        {
            SetValue(PreservationAreasProperty, value);
        }
    }

    public bool ExtendedFlashPreservationFilterEnabled
    {
        get => (bool)GetValue(ExtendedFlashPreservationFilterEnabledProperty);
        set
        {
            SetValue(ExtendedFlashPreservationFilterEnabledProperty, value);
            UpdatePreservationValidationRules();
        }
    }

    private void UpdatePreservationValidationRules()
    {
        // A null or empty collection leaves nothing to update.
        if (PreservationAreas != null && PreservationAreas.Any())
        {
            foreach (var preservationArea in PreservationAreas)
            {
                // Consideration is true only when both flags are on; for example, the extended
                // filter on with preservation off gives false for every area.
                preservationArea.PreservationAreaConsideration = ExtendedFlashPreservationFilterEnabled && PreservationEnabled;
            }
        }
    }

    public PreservationAreasControl()
    {
        this.InitializeComponent();
        // Lets the XAML bindings resolve against this control's own properties.
        this.DataContext = this;
    }

    private static void OnPreservationEditEnabledChangedCallback(System.Windows.DependencyObject obj, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        var preservationControl = obj as PreservationAreasControl;
        preservationControl.UpdatePreservationValidationRules();
        preservationControl.UpdateAreasVisibility();
    }

    private static void OnPreservationAreasChangedCallback(System.Windows.DependencyObject obj, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        (obj as PreservationAreasControl).UpdatePreservationValidationRules();
        // Moves the CollectionChanged subscription from the replaced collection to the new one, so
        // a dropped collection no longer holds the handler; the rule update above already reads
        // the new value.
        if (e.OldValue != null)
        {
            (e.OldValue as ObservableCollection<IPreservationAreaModel>).CollectionChanged -= OnCollectionChanged;
        }
        if (e.NewValue != null)
        {
            (e.NewValue as ObservableCollection<IPreservationAreaModel>).CollectionChanged += OnCollectionChanged;
        }
    }

    private static void OnPreservationEnabledChangedCallback(System.Windows.DependencyObject obj, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        (obj as PreservationAreasControl).UpdatePreservationValidationRules();
        (obj as PreservationAreasControl).UpdateAreasVisibility();
    }

    private void UpdateAreasVisibility()
    {
        // The list and its label show if preservation is on or editing is allowed; Hidden keeps
        // their layout space instead of collapsing it.
        if (PreservationEnabled || PreservationEditEnabled)
        {
            preservationInfo.Visibility = Visibility.Visible;
            preservationLabel.Visibility = Visibility.Visible;
        }
        else
        {
            preservationInfo.Visibility = Visibility.Hidden;
            preservationLabel.Visibility = Visibility.Hidden;
        }
    }

    private static void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
    }

    public void AddPreservationBlock(string addr, string len)
    {
        if (PreservationAreas.Count >= 1)
        {
            IPreservationAreaModel lastItem = PreservationAreas.LastOrDefault();

            // If the last row's address or length fails Utils.isValidHexNumber, the warning popup
            // opens and nothing is added, so no row can be appended after an invalid one.
            if (lastItem != null && (!Utils.isValidHexNumber(lastItem.Address) || !Utils.isValidHexNumber(lastItem.Length)))
            {
                warningPopUp.IsOpen = true;
                return;
            }
        }

        if (!PreservationEnabled)
        {
            // Going through the property setter updates every area's consideration and shows the
            // list before the row is added.
            PreservationEnabled = true;
        }

        PreservationAreas.Add(new PreservationAreaModel(addr, len));
        // The new area is the last item, so this scrolls to the row just appended.
        preservationInfo.ScrollIntoView(PreservationAreas[PreservationAreas.Count - 1]);
    }

    private void ValidatePreservationInput(object sender, TextChangedEventArgs args)
    {
        Utils.ValidateTextBox(sender, args);
    }

    private void AddPreservationAreaButton_Click(object sender, RoutedEventArgs e)
    {
        // Adds a blank row, which must pass the hex check before another row can be added.
        AddPreservationBlock(string.Empty, string.Empty);
    }

    private void lblRemove_MouseUp(object sender, MouseButtonEventArgs e)
    {
        Label lbl = sender as Label;
        // The label's DataContext is taken as the row's area and removed from the collection.
        PreservationAreas.Remove((PreservationAreaModel)lbl.DataContext);
    }

    public void ResetSettings()
    {
        // Both setters rerun the rule update, so every area ends with consideration false.
        PreservationEnabled = false;
        ExtendedFlashPreservationFilterEnabled = false;
    }

    private void DoAction(Action action)
    {
        Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, action);
    }
}
