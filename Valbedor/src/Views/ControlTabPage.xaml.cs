/*
 * Builds a tabbed control screen from a view model and keeps its MSR tab in step with orientation.
 * The constructor creates the pages and shows Control and Menus. On tablets it adds MSR unless the
 * feedback model ID is "Ellipse", and drops Menus for "ID41". The SizeChanged handler removes MSR
 * in portrait and puts it back in landscape.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using Valbedor.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Valbedor.Views
{
    public partial class ControlTabPage : TabbedPage
    {
        Page pageControl;
        Page pageMSR;
        Page pageMenus;
        Page pageDebug;
        readonly ControlViewModel vm;
        /// <summary>
        /// Records whether MSR was the selected tab when portrait removed it, so landscape can
        /// select it again after reinserting it.
        /// </summary>
        bool wasMSR;

        public ControlTabPage(ControlViewModel controlViewModel)
        {
            InitializeComponent();

            SizeChanged += OnSizeChanged;

            this.vm = controlViewModel;
            this.BindingContext = vm;

            pageControl = new Control();
            pageControl.Title = "Control";
            pageControl.IconImageSource = "Tab_Control.png";

            pageMSR = new MSR();
            pageMSR.Title = "MSR";
            pageMSR.IconImageSource = "Tab_MSR.png";

            pageMenus = new Menus();
            pageMenus.Title = "Menus";
            pageMenus.IconImageSource = "Tab_Menus.png";

            pageDebug = new Development();
            pageDebug.Title = "Debug";
            pageDebug.IconImageSource = "Tab_Menus.png";

            Children.Add(pageControl);
            Children.Add(pageMenus);


            if (Device.Idiom == TargetIdiom.Tablet)
            {
                if (vm.Control.Client.FeedbackStatus.FeedbackModel.ID != "Ellipse")
                {
                    Children.Add(pageMSR);
                }
                if (vm.Control.Client.FeedbackStatus.FeedbackModel.ID == "ID41")
                {
                    Children.Remove(pageMenus);
                }
            }

        }

        protected async override void OnDisappearing()
		{
            base.OnDisappearing();
        }

        void OnSizeChanged(object sender, EventArgs e)
		{
            
            if (Height > Width) //Portrait mode
            {

                if (Device.Idiom == TargetIdiom.Tablet)
				{
                    // This matches on the "MSR" title set in the constructor, so renaming that
                    // title breaks the tracking.
                    if (tabPage.CurrentPage.Title == "MSR")
                    {
                        wasMSR = true;
                    }
                    else
                    {
                        wasMSR = false;
                    }

                    // This runs on every portrait resize, and removing a tab that is already gone
                    // changes nothing.
                    Children.Remove(pageMSR);
                }

            }
            else // Landscape Mode
            {
             
                if (Device.Idiom == TargetIdiom.Tablet)
                {
                    if (vm.Control.Client.FeedbackStatus.FeedbackModel.ID != "Ellipse")
                    {
                        // The Contains check stops repeated landscape size changes from inserting
                        // the page twice.
                        if (!Children.Contains(pageMSR))
                        {
                            // Index 1 places MSR directly after the Control tab.
                            Children.Insert(1, pageMSR);
                            if(wasMSR)
                            {
                                tabPage.CurrentPage = pageMSR;
                            }

                        }
                        // If screen is too small on Android, remove the MSR tab
                        if (Device.RuntimePlatform == Device.Android)
                        {
                            // The main display height is in pixels, so a height of 800 removes MSR
                            // and 801 keeps it, even right after it was inserted above.
                            if (DeviceDisplay.MainDisplayInfo.Height < 801 && Children.Contains(pageMSR))
                            {
                                Children.Remove(pageMSR);
                            }
                        }
                    }


                }


			}
        }
    }
}
