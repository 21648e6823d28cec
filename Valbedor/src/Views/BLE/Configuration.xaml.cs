/*
 * Builds a configuration page as a vertical stack of collapsible accordion sections, each wrapping
 * one settings panel, and scrolls to whichever section the user taps. When the page first appears,
 * it reads the view model from the binding context and adds the sections to viewLayout. Wi-Fi,
 * Ethernet and firmware sections are added only for one product value. Tap notifications come from
 * a static event on AccordionSectionView, so the page subscribes while visible and unsubscribes on
 * leaving. A tap is matched to a section by its ID string.
 */
using System;
using System.Threading.Tasks;
using Valbedor.ViewModels.ControlBLE;
using SkiaSharp;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views.BLE
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Configuration : ContentPage
	{
		#region - Fields -
		/// <summary>
		/// Set from BindingContext in OnAppearing; AddLayout and OnDisappearing rely on it, so the
		/// binding context must already hold a ConfigurationViewModel by then.
		/// </summary>
		ConfigurationViewModel vm;
		/// <summary>
		/// Keeps the last matched section; a tap with an unknown ID leaves it unchanged, so the
		/// view scrolls to the previous section again.
		/// </summary>
		AccordionSectionView selectedItem;

		AccordionSectionView identification = new AccordionSectionView();
		AccordionSectionView bluetooth = new AccordionSectionView();
		AccordionSectionView volume = new AccordionSectionView();
		AccordionSectionView sourceConfiguration = new AccordionSectionView();
		AccordionSectionView output = new AccordionSectionView();
		AccordionSectionView wifi = new AccordionSectionView();
		AccordionSectionView ethernet = new AccordionSectionView();
		AccordionSectionView firmwareUpdate = new AccordionSectionView();
		AccordionSectionView restoreSettings = new AccordionSectionView();

		/// <summary>
		/// Panels are created once per page instance and handed to sections as BodyData, so
		/// reappearing reuses the same panels.
		/// </summary>
		ContentView IdentificationPanel = new IdentificationPanel();
		ContentView VolumePanel = new VolumePanel();
		ContentView SourcePanel = new SourcePanel();
		ContentView OutputPanel = new OutputPanel();
		ContentView WiFiPanel = new WiFiPanel();
		ContentView EthernetPanel = new EthernetPanel();
		ContentView FirmwarePanel = new FirmwarePanel();
		ContentView RestoreSettingsPanel = new RestoreSetingsPanel();
		#endregion

		public Configuration()
		{
			InitializeComponent();
		}

		protected override void OnAppearing()
		{
			vm = (ConfigurationViewModel)BindingContext;
			// Sections survive navigation away and back, so this check stops AddLayout from adding
			// every section a second time.
			if (!viewLayout.Children.Contains(identification))
			{
				AddLayout();
			}
			// The event is static, so each OnAppearing adds a handler that must be removed in
			// OnDisappearing, or taps would be handled more than once.
			AccordionSectionView.TappedEvent += AccordionSectionView_TappedEvent;
		}

		protected async override void OnDisappearing()
		{
			base.OnDisappearing();
			AccordionSectionView.TappedEvent -= AccordionSectionView_TappedEvent;
			// Unsubscribing first means no tap can reach this page while the view model unloads.
			await vm.UnloadAsync();
		}

		async void AddLayout()
		{
			// IsGetting is raised while sections are added and cleared after the last one.
			vm.Control.IsGetting = true;

			identification.HeaderText = "IDENTIFICATION";
			identification.ID = "config_0";
			identification.BodyData = IdentificationPanel;
			// Display order follows the order of these Add calls, not the ID numbers; for example,
			// config_2 (volume) appears above config_1 (source).
			viewLayout.Children.Add(identification);

			volume.HeaderText = "VOLUME";
			volume.ID = "config_2";
			volume.BodyData = VolumePanel;
			viewLayout.Children.Add(volume);

			sourceConfiguration.HeaderText = "SOURCE";
			sourceConfiguration.ID = "config_1";
			sourceConfiguration.BodyData = SourcePanel;
			viewLayout.Children.Add(sourceConfiguration);

			output.HeaderText = "OUTPUT";
			output.ID = "config_3";
			output.BodyData = OutputPanel;
			viewLayout.Children.Add(output);

			wifi.HeaderText = "WI-FI";
			wifi.ID = "config_5";
			wifi.BodyData = WiFiPanel;
			if (vm.Control.InformationModel.Product == "210")
			{
				viewLayout.Children.Add(wifi);
			}

			ethernet.HeaderText = "ETHERNET";
			ethernet.ID = "config_6";
			ethernet.BodyData = EthernetPanel;
			if (vm.Control.InformationModel.Product == "210")
			{
				viewLayout.Children.Add(ethernet);
			}

			firmwareUpdate.HeaderText = "FIRMWARE UPDATE";
			firmwareUpdate.ID = "config_7";
			firmwareUpdate.BodyData = FirmwarePanel;
			if (vm.Control.InformationModel.Product == "210")
			{
				viewLayout.Children.Add(firmwareUpdate);
			}

			restoreSettings.HeaderText = "RESTORE SETTINGS";
			restoreSettings.ID = "config_8";
			restoreSettings.BodyData = RestoreSettingsPanel;
			viewLayout.Children.Add(restoreSettings);

			vm.Control.IsGetting = false;
		}

		#region - Event Handling -
		async void AccordionSectionView_TappedEvent(object sender, string e)
		{
			if (e == identification.ID)
			{
				selectedItem = identification;
			}
			else if (e == sourceConfiguration.ID)
			{
				selectedItem = sourceConfiguration;
			}
            else if (e == volume.ID)
            {
                selectedItem = volume;
            }
            else if (e == output.ID)
            {
                selectedItem = output;
            }
            else if (e == bluetooth.ID)
            {
                selectedItem = bluetooth;
            }
            else if (e == wifi.ID)
            {
                selectedItem = wifi;
            }
            else if (e == ethernet.ID)
            {
                    selectedItem = ethernet;
            }
            else if (e == firmwareUpdate.ID)
            {
                selectedItem = firmwareUpdate;
            }
            else if (e == restoreSettings.ID)
            {
                selectedItem = restoreSettings;
            }
            // The half-second pause happens before the scroll target is read, so the scroll starts
            // after any layout change the tap set off.
            await Task.Delay(500);
			if (selectedItem != null)
			{
				await mainScrollView.ScrollToAsync(selectedItem, ScrollToPosition.Start, true);
			}
		}
		#endregion
	}
}
