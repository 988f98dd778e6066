/*
 * The column colour dialog saves the edited colours into the settings object and publishes the
 * settings' type; an invalid colour is refused. The settings keep their values in memory.
 */
using System.Collections.Specialized;
using System.Configuration;
using melveVik.SharedModule.Dialogs;
using melveVik.SharedModule.Events;
using melveVik.SharedModule.Models;
using Prism.Events;
using Prism.Services.Dialogs;
using Xunit;

namespace melveVik.Tests.Shared;

public class ColumnColorSettingsDialogViewModelTests
{
    /// <summary>
    /// Keeps setting values in a dictionary instead of user config files, so saving and Reload work
    /// inside the test process.
    /// </summary>
    public class MemorySettingsProvider : SettingsProvider
    {
        private readonly Dictionary<string, object> _saved = new();

        public override string ApplicationName { get; set; }

        /// <summary>
        /// ProviderBase.Initialize throws on a null name, so a fallback name is supplied.
        /// </summary>
        public override void Initialize(string name, NameValueCollection config) =>
            base.Initialize(name ?? nameof(MemorySettingsProvider), config);

        /// <summary>
        /// Properties never saved are left without a PropertyValue, so SettingsPropertyValue falls
        /// back to the property's default. Saved properties get the stored object back.
        /// </summary>
        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            var values = new SettingsPropertyValueCollection();
            foreach (SettingsProperty property in collection)
            {
                var value = new SettingsPropertyValue(property);
                if (_saved.TryGetValue(property.Name, out object saved))
                {
                    value.PropertyValue = saved;
                }

                values.Add(value);
            }

            return values;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            foreach (SettingsPropertyValue value in collection)
            {
                // Stores a new ColumnColorModel holding only Name and Hex, so later edits to the
                // live object do not change what Reload returns. Any value that is not a
                // ColumnColorModel fails the cast.
                _saved[value.Name] = new ColumnColorModel { Name = ((ColumnColorModel)value.PropertyValue).Name, Hex = ((ColumnColorModel)value.PropertyValue).Hex };
            }
        }
    }

    /// <summary>
    /// Routes these settings to the in-memory provider above.
    /// </summary>
    [SettingsProvider(typeof(MemorySettingsProvider))]
    public class TestColumnsSettings : ApplicationSettingsBase
    {
        [UserScopedSetting]
        public ColumnColorModel Balance
        {
            get => this["Balance"] as ColumnColorModel;
            set => this["Balance"] = value;
        }

        [UserScopedSetting]
        public ColumnColorModel Number
        {
            get => this["Number"] as ColumnColorModel;
            set => this["Number"] = value;
        }

        /// <summary>
        /// Each new instance starts from these two colours, and Reload later replaces them with
        /// whatever the provider saved.
        /// </summary>
        public TestColumnsSettings()
        {
            Balance = new ColumnColorModel { Name = "Balance", PropertyName = "Balance", Hex = "#FF000000" };
            Number = new ColumnColorModel { Name = "Number", PropertyName = "Number", Hex = "#FF20B2AA" };
        }
    }

    /// <summary>
    /// Opens the dialog on a fresh settings object, with one subscriber recording each published
    /// settings type and one RequestClose handler recording each button result. It returns all four
    /// for the assertions.
    /// </summary>
    private static (ColumnColorSettingsDialogViewModel, TestColumnsSettings, List<Type>, List<ButtonResult>) OpenDialog()
    {
        var eventAggregator = new EventAggregator();
        var published = new List<Type>();
        eventAggregator.GetEvent<ColumnColorSettingsChangedEvent>().Subscribe(type => published.Add(type));
        var settings = new TestColumnsSettings();
        var dialog = new ColumnColorSettingsDialogViewModel(eventAggregator);
        var results = new List<ButtonResult>();
        dialog.RequestClose += result => results.Add(result.Result);
        dialog.OnDialogOpened(new DialogParameters { { "Settings", settings }, { "Title", "Accounts" } });
        return (dialog, settings, published, results);
    }

    [Fact]
    public void OkSavesChosenColoursAndPublishesSettingsType()
    {
        var (dialog, settings, published, results) = OpenDialog();

        dialog.Columns.Single(column => column.PropertyName == "Balance").Hex = "#FF112233";
        dialog.OkCommand.Execute();
        // Reload reads the values back from the provider, so the assertions see what OK saved
        // rather than the edits still held in memory.
        settings.Reload();

        Assert.Equal("#FF112233", settings.Balance.Hex);
        // The untouched column keeps its value through the round trip.
        Assert.Equal("#FF20B2AA", settings.Number.Hex);
        Assert.Equal(new[] { typeof(TestColumnsSettings) }, published);
        Assert.Equal(new[] { ButtonResult.OK }, results);
    }

    [Fact]
    public void InvalidColourIsRefusedAndNothingIsSaved()
    {
        var (dialog, settings, published, results) = OpenDialog();

        // "red" is not in the #AARRGGBB form of the other values, and the dialog is expected to
        // refuse it.
        dialog.Columns.Single(column => column.PropertyName == "Number").Hex = "red";
        dialog.OkCommand.Execute();

        Assert.Equal("#FF20B2AA", settings.Number.Hex);
        Assert.Empty(published);
        // No close request was made, so the dialog stays open with Error set.
        Assert.Empty(results);
        Assert.NotNull(dialog.Error);
    }
}
