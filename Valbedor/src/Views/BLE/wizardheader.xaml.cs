/*
 * A header view whose bindable TitleText property copies each new value into the XAML-defined
 * ConfigurationLabel, so setting or binding the title updates the shown text.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views.BLE
{
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class WizardHeader : ContentView
    {
        /// <summary>
        /// The callback runs on each change of value, not for the null default, so the label keeps
        /// its XAML text until a title is set.
        /// </summary>
        public static BindableProperty TitleTextProperty = BindableProperty.Create(
            propertyName: "TitleText",
            returnType: typeof(string),
            declaringType: typeof(WizardHeader),
            defaultValue: default(string),
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: (bindable, oldVal, newVal) =>
            {
                var current = (WizardHeader)bindable;
                current.UpdateConfigurationLabel((String)newVal);
            });

        public string TitleText
        {
            get { return (string)GetValue(TitleTextProperty); }
            set { SetValue(TitleTextProperty, value); }
        }

        public void UpdateConfigurationLabel(String text)
        {
            // ConfigurationLabel is assigned by InitializeComponent, so this relies on the
            // constructor having run first.
            ConfigurationLabel.Text = text;
        }

        public WizardHeader()
        {
            InitializeComponent();
        }
    }
}
