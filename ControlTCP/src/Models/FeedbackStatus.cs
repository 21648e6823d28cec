/*
 * Turns text replies from a networked device into state on one FeedbackModel and announces each
 * change. Query_ProductStatus and Query_AudioStatus send a query through the given client and
 * parse the reply, while the *_Response methods parse messages passed in by their callers. All of
 * them pull fields with the same Key:"value" regex and write the model, mostly inside
 * Device.BeginInvokeOnMainThread. Most then call RaiseUpdate, which fires the static
 * ReceivedEvent. Two AppTimer fields end short-lived displays: a TMP or menu-focus message sets
 * TmpDisplay or NotifyDisplay and starts a timer, and the timer's callback, ClearTemp or
 * ClearNotify, turns the flag off and drops the timer.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ControlTCP.Utils;
using MvvmHelpers;
using Xamarin.Forms;

namespace ControlTCP.Models
{
    /// <summary>
    /// Owns the FeedbackModel and gets OnPropertyChanged from BaseViewModel, so replacing the whole
    /// model notifies bindings.
    /// </summary>
    public class FeedbackStatus : BaseViewModel
    {
        /// <summary>
        /// Timer that ends a temporary menu or TMP display. Null means none is running; ClearTemp
        /// sets it back to null, so the next message builds a new timer with its own period.
        /// </summary>
        AppTimer displayTimer;
        /// <summary>
        /// Timer that ends the notify bar display, handled the same way through ClearNotify.
        /// </summary>
        AppTimer notifyTimer;

        /// <summary>
        /// When true, VMU_Response drops incoming volume and mute reports.
        /// </summary>
        public bool IsSending;
        /// <summary>
        /// Static, so every subscriber hears updates from every FeedbackStatus instance; the model
        /// is passed as both sender and argument.
        /// </summary>
        public static event EventHandler<FeedbackModel> ReceivedEvent;
        public static void ReceivedMessageEvent(FeedbackModel value)
        {
            ReceivedEvent?.Invoke(value, value);
        }

        FeedbackModel _FeedbackModel;

        /// <summary>
        /// Last period parsed from a TMP message, in seconds. It keeps its old value when a TMP
        /// message lacks the keys, and it becomes 0 when the period text is not an integer.
        /// </summary>
        int _tmpPeriod;
        /// <summary>
        /// Only replacing the model raises PropertyChanged here; changes to fields inside the model
        /// are not reported by this setter.
        /// </summary>
        public FeedbackModel FeedbackModel
        {
            get => _FeedbackModel;
            set
            {
                _FeedbackModel = value;
                OnPropertyChanged("FeedbackModel");
            }
        }

        /// <summary>
        /// Starts with an empty model so that handlers can write fields before any reply arrives.
        /// </summary>
        public FeedbackStatus()
        {
            FeedbackModel = new FeedbackModel();
        }

        public void ControlIP(string controlIP)
        {
            FeedbackModel.ControlIP = controlIP;
        }

        /// <summary>
        /// Publishes the current model through ReceivedEvent; most handlers call this last.
        /// </summary>
        void RaiseUpdate()
        {
            ReceivedMessageEvent(FeedbackModel);
        }

        /// <summary>
        /// Sends ?PGS and waits for the reply. A null or empty reply leaves the model untouched and
        /// raises nothing.
        /// </summary>
        public async Task Query_ProductStatus(Base client)
        {
            string productStatus = await client.SendQuery_Async("?PGS");
            if (string.IsNullOrEmpty(productStatus)) return;

            // Each pattern captures the text after Key:" up to the next quote, so Volume:"42"
            // gives "42"; a missing key gives a failed match.
            Match matchStandBy    = Regex.Match(productStatus, @"Standby:""([^""]*)");
            Match matchSource     = Regex.Match(productStatus, @"Source:""([^""]*)");
            Match matchLegend     = Regex.Match(productStatus, @"Legend:""([^""]*)");
            Match matchInput      = Regex.Match(productStatus, @"Input:""([^""]*)");
            Match matchMute       = Regex.Match(productStatus, @"Mute:""([^""]*)");
            Match matchVolume     = Regex.Match(productStatus, @"Volume:""([^""]*)");

            // The non-short-circuit & only combines results that are already computed. The model
            // changes only if all six keys are present.
            if (matchStandBy.Success & matchSource.Success & matchLegend.Success & matchInput.Success & matchMute.Success & matchVolume.Success)
            {
                // Volume and its progress are written on the calling thread, before the UI-thread
                // blocks below.
                FeedbackModel.Volume = matchVolume.Groups[1].Value;
                FeedbackModel.VolumeProgress = SetVolumeProgress(matchVolume.Groups[1].Value);

                // Any Standby value other than "Standby" counts as on. The Source match must
                // succeed, but its value is not used.
                if (matchStandBy.Groups[1].Value != "Standby")
                { 
                    if(matchMute.Groups[1].Value == "Mute")
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            FeedbackModel.Mute = true;
                            FeedbackModel.VolumeMute = "Mute";
                        });
                    }
                    else
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            FeedbackModel.Mute = false;
                            FeedbackModel.VolumeMute = matchVolume.Groups[1].Value;
                        });
                    }

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        FeedbackModel.Legend = matchLegend.Groups[1].Value.TrimEnd();
                        // Legend and volume are joined with four spaces, for example "Tuner
                        // 42".
                        FeedbackModel.LegendVolume = FeedbackModel.Legend + "    " + FeedbackModel.Volume;
                        FeedbackModel.Input = matchInput.Groups[1].Value;
                        FeedbackModel.Standby = false;
                    });
                }
                else
                {
                    // In standby, the text fields get placeholder "." or " " values and the sample
                    // rate is blanked too.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        FeedbackModel.LegendVolume = ".";
                        FeedbackModel.VolumeMute = ".";
                        FeedbackModel.Legend = ".";
                        FeedbackModel.Input = " ";
                        FeedbackModel.SampleRate = " ";
                        FeedbackModel.Standby = true;
                        FeedbackModel.Mute = false;
                    });
                }
                // Raised after the UI-thread blocks are handed off, and only when all keys
                // matched.
                RaiseUpdate();
            }
        }

        /// <summary>
        /// Sends ?AGS and passes a non-empty reply to AGS_Response.
        /// </summary>
        public async Task Query_AudioStatus(Base client)
        {
            string audioStatus = await client.SendQuery_Async("?AGS");
            if (string.IsNullOrEmpty(audioStatus)) return;
            AGS_Response(audioStatus);
        }

        /// <summary>
        /// Needs Format and SampleRate. Error is optional, and a missing Error yields an empty
        /// string. The update event is raised at the end whether or not the keys matched.
        /// </summary>
        public void AGS_Response(string msg)
        {
            Match matchFormat = Regex.Match(msg, @"Format:""([^""]*)");
            Match matchSampleRate = Regex.Match(msg, @"SampleRate:""([^""]*)");
            Match matchError = Regex.Match(msg, @"Error:""([^""]*)");

            if (matchFormat.Success & matchSampleRate.Success)
            {
                string key_Format = matchFormat.Groups[1].Value;
                string key_SampleRate = matchSampleRate.Groups[1].Value;
                string key_Error = matchError.Groups[1].Value;

                // With Error "No Lock", the sample-rate text shows "No Lock" and both MQA flags
                // are cleared.
                if(key_Error == "No Lock")
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        FeedbackModel.SampleRate = key_Error;
                        FeedbackModel.MQA = false;
                        FeedbackModel.MQAM = false;
                    });
                    // ClearTemp, here and in the other branch, also ends any temporary menu
                    // display and drops its timer.
                    ClearTemp();
                }
                else
                {
                    // Maps the device's Hz text to a short kHz label, so "96000Hz" becomes
                    // "96kHz". Any rate not listed becomes empty.
                    switch (key_SampleRate)
                    {
                        case "44100Hz":
                            key_SampleRate = "44.1kHz";
                            break;

                        case "48000Hz":
                            key_SampleRate = "48kHz";
                            break;

                        case "88200Hz":
                            key_SampleRate = "88.2kHz";
                            break;

                        case "96000Hz":
                            key_SampleRate = "96kHz";
                            break;

                        case "176400Hz":
                            key_SampleRate = "176.4kHz";
                            break;

                        case "192000Hz":
                            key_SampleRate = "192kHz";
                            break;

                        case "352800Hz":
                            key_SampleRate = "352.8kHz";
                            break;

                        case "384000Hz":
                            key_SampleRate = "384kHz";
                            break;

                        default:
                            key_SampleRate = "";
                            break;
                    }

                    // "MQA" sets MQA, "MQA." sets MQAM, and DSD also blanks the rate. These flags
                    // are set on the calling thread, not inside BeginInvokeOnMainThread.
                    switch (key_Format)
                    {
                        case "MQA":
                            FeedbackModel.MQA = true;
                            FeedbackModel.MQAM = false;
                            break;

                        case "MQA.":
                            FeedbackModel.MQA = false;
                            FeedbackModel.MQAM = true;
                            break;

                        case "DSD":
                            {
                                key_SampleRate = "";
                                FeedbackModel.MQA = false;
                                FeedbackModel.MQAM = false;
                            }
                            break;

                        default:
                            FeedbackModel.MQA = false;
                            FeedbackModel.MQAM = false;
                            break;
                    }

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Format and rate are joined with a space. PCM at 44100Hz shows "PCM
                        // 44.1kHz", while DSD shows "DSD " with a trailing space.
                        FeedbackModel.SampleRate = key_Format + " " + key_SampleRate;
                    });
                    ClearTemp();
                }
            }
            RaiseUpdate();
        }

        /// <summary>
        /// Copies only ZoneName, on the calling thread, and raises no update event. A missing key
        /// stores an empty string.
        /// </summary>
        public void ZNC_Response(string msg)
        {
            Match matchZoneName = Regex.Match(msg, @"ZoneName:""([^""]*)");
            FeedbackModel.ZoneName = matchZoneName.Groups[1].Value;
        }

        /// <summary>
        /// Reads the identity fields; any missing key yields an empty string. ID always takes the
        /// raw Product value, even one the switch does not list.
        /// </summary>
        public void PID_Response(string msg)
        {
            Match matchZoneName = Regex.Match(msg, @"ZoneName:""([^""]*)");
            Match matchProduct = Regex.Match(msg, @"Product:""([^""]*)");
            Match matchHostProduct = Regex.Match(msg, @"HostProduct:""([^""]*)");
            Match matchVersionNumber = Regex.Match(msg, @"VersionNumber:""([^""]*)");
            Match matchSerialNumber = Regex.Match(msg, @"SerialNumber:""([^""]*)");

            FeedbackModel.ZoneName = matchZoneName.Groups[1].Value;
            FeedbackModel.VersionNumber = matchVersionNumber.Groups[1].Value;
            FeedbackModel.SerialNumber = matchSerialNumber.Groups[1].Value;
            string key_Product = matchProduct.Groups[1].Value;
            string key_HostProduct = matchHostProduct.Groups[1].Value;

            FeedbackModel.ID = key_Product;

            // A Product not listed below leaves ProductShort and Product as they were.
            switch (key_Product)
            {
                case "218":
                    FeedbackModel.ProductShort = "218";
                    FeedbackModel.Product = "218 Zone Controller";
                    break;

                case "251":
                    FeedbackModel.ProductShort = "251";
                    FeedbackModel.Product = "251 Powered Zone Controller";
                    break;

                case "271":
                    FeedbackModel.ProductShort = "271";
                    FeedbackModel.Product = "271 Digital Theater Controller";
                    break;

                case "Ellipse":
                    FeedbackModel.ProductShort = "Ellipse";
                    FeedbackModel.Product = "Ellipse";
                    break;

                // For ID41 the names come from HostProduct, checked by prefix in the order 861,
                // 808, 818 and then an exact match on Ultra. For example, "861" gives ProductShort
                // "REFERENCE 861".
                case "ID41":
                    if (key_HostProduct.StartsWith("861", StringComparison.CurrentCulture))
                    {
                        FeedbackModel.ProductShort = "REFERENCE " + key_HostProduct;
                        FeedbackModel.Product = key_HostProduct + " Reference Digital Surround Controller";
                    }
                    else if (key_HostProduct.StartsWith("808", StringComparison.CurrentCulture))
                    {
                        // Within the 808 prefix, a HostProduct ending in Ruby gets a fixed full
                        // name.
                        if (key_HostProduct.EndsWith("Ruby", StringComparison.CurrentCulture))
                        {
                            FeedbackModel.ProductShort = "REFERENCE " + key_HostProduct;
                            FeedbackModel.Product = "40th Anniversary Reference Digital Audio System";
                        }
                        else
                        {
                            FeedbackModel.ProductShort = "REFERENCE " + key_HostProduct;
                            FeedbackModel.Product = key_HostProduct + " Signature Reference CD Player";
                        }
                    }
                    else if (key_HostProduct.StartsWith("818", StringComparison.CurrentCulture))
                    {
                        FeedbackModel.ProductShort = "REFERENCE " + key_HostProduct;
                        FeedbackModel.Product = key_HostProduct + " Reference Audio Core";
                    }
                    else if (key_HostProduct == "Ultra")
                    {
                        FeedbackModel.ProductShort = "CONTOSO ULTRA";
                        FeedbackModel.Product = key_HostProduct + " Digital to Analogue Converter";
                    }
                    else
                    {
                        // Any other host product is shown upper-cased as the short name and
                        // unchanged as the full name.
                        FeedbackModel.ProductShort = key_HostProduct.ToUpper();
                        FeedbackModel.Product = key_HostProduct;
                    }
                    break;
            }
            // The update is raised even when Product matched no case.
            RaiseUpdate();
        }

        /// <summary>
        /// Handles a volume and mute report. When Mute is "Mute", the VolumeMute text shows "Mute"
        /// instead of the level.
        /// </summary>
        public void VMU_Response(string msg)
        {
            // While IsSending is true, the message is dropped and no update is raised.
            if (IsSending) return;

            Match matchMute = Regex.Match(msg, @"Mute:""([^""]*)");
            Match matchVolume = Regex.Match(msg, @"Volume:""([^""]*)");

            if (matchMute.Success & matchVolume.Success)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    FeedbackModel.Volume = matchVolume.Groups[1].Value;
                    FeedbackModel.VolumeProgress = SetVolumeProgress(matchVolume.Groups[1].Value);
                });
                
                if (matchMute.Groups[1].Value == "Mute")
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        FeedbackModel.Mute = true;
                        FeedbackModel.VolumeMute = "Mute";
                        // LegendVolume uses the Legend already in the model, because this message
                        // carries none. The muted form joins with two spaces, the unmuted form
                        // with four.
                        FeedbackModel.LegendVolume = FeedbackModel.Legend + "  Mute";
                    });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        FeedbackModel.Mute = false;
                        FeedbackModel.VolumeMute = matchVolume.Groups[1].Value;
                        FeedbackModel.LegendVolume = FeedbackModel.Legend + "    " + FeedbackModel.Volume;
                    });
                }
                RaiseUpdate();
            }
        }

        /// <summary>
        /// Works like the on-branch of Query_ProductStatus, but all writes happen in one UI-thread
        /// block and no Standby key is needed. Receiving this message takes the model out of
        /// standby.
        /// </summary>
        public void SRC_Response(string msg)
        {
            Match matchSource = Regex.Match(msg, @"Source:""([^""]*)");
            Match matchLegend = Regex.Match(msg, @"Legend:""([^""]*)");
            Match matchInput = Regex.Match(msg, @"Input:""([^""]*)");
            Match matchMute = Regex.Match(msg, @"Mute:""([^""]*)");
            Match matchVolume = Regex.Match(msg, @"Volume:""([^""]*)");

            if (matchSource.Success & matchLegend.Success & matchInput.Success & matchMute.Success & matchVolume.Success)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    FeedbackModel.Volume = matchVolume.Groups[1].Value;
                    FeedbackModel.VolumeProgress = SetVolumeProgress(matchVolume.Groups[1].Value);

                    if (matchMute.Groups[1].Value == "Mute")
                    {
                        FeedbackModel.Mute = true;
                        FeedbackModel.VolumeMute = "Mute";
                    }
                    else
                    {
                        FeedbackModel.Mute = false;
                        FeedbackModel.VolumeMute = matchVolume.Groups[1].Value;
                    }
                    FeedbackModel.Legend = matchLegend.Groups[1].Value.TrimEnd();
                    FeedbackModel.LegendVolume = FeedbackModel.Legend + "    " + FeedbackModel.Volume;
                    FeedbackModel.Input = matchInput.Groups[1].Value;
                    if (FeedbackModel.Standby) FeedbackModel.Standby = false;
                });

                RaiseUpdate();
            }
        }

        /// <summary>
        /// Puts the model into the same standby display as Query_ProductStatus, except that
        /// SampleRate is left as it is.
        /// </summary>
        public void OFF_Response()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                FeedbackModel.LegendVolume = ".";
                FeedbackModel.VolumeMute = ".";
                FeedbackModel.Legend = ".";
                FeedbackModel.Input = " ";
                FeedbackModel.Standby = true;
                FeedbackModel.Mute = false;
            });
            RaiseUpdate();
        }

        /// <summary>
        /// Shows a menu name and value as a temporary display, so Menu:"Bass" with Value:"+2" gives
        /// "Bass  +2". A Menu of "No menus" changes nothing.
        /// </summary>
        public void MENUFOCUS_Response(string msg)
        {
            Match matchMenu = Regex.Match(msg, @"Menu:""([^""]*)");
            Match matchValue = Regex.Match(msg, @"Value:""([^""]*)");

            string key_Menu = matchMenu.Groups[1].Value;
            string key_Value = matchValue.Groups[1].Value;

            if (key_Menu != "No menus")
            {
                FeedbackModel.Menu = key_Menu + "  " + key_Value;
                FeedbackModel.TmpDisplay = true;

                // A new timer created here runs for 3 seconds. An existing one, possibly created
                // by TMP_Response with another period, is restarted instead.
                if (displayTimer == null)
                {
                    displayTimer = new AppTimer(TimeSpan.FromSeconds(3), ClearTemp);
                    displayTimer.Start();
                }
                else
                {
                    displayTimer.Restart();
                }
                RaiseUpdate();
            }
        }

        /// <summary>
        /// Shows device display text for a period given in seconds. The timer steps run even when
        /// the keys did not match, reusing the previous Menu and period.
        /// </summary>
        public void TMP_Response(string msg)
        {
            Match matchDisplay = Regex.Match(msg, @"Display:""([^""]*)");
            Match matchPeriod  = Regex.Match(msg, @"Period:""([^""]*)");

            if(matchDisplay.Success & matchPeriod.Success)
            {
                string key_Display = matchDisplay.Groups[1].Value;
                // A failed parse sets the period to 0.
                _ = int.TryParse(matchPeriod.Groups[1].Value, out _tmpPeriod);

                FeedbackModel.Menu = key_Display;
                FeedbackModel.TmpDisplay = true;
            }

            // The period is used only when the timer is created. Restart gets no period, so a
            // running timer does not receive the newly parsed one.
            if (displayTimer == null)
            {
                displayTimer = new AppTimer(TimeSpan.FromSeconds(_tmpPeriod), ClearTemp);
                displayTimer.Start();
            }
            else
            {
                displayTimer.Restart();
            }

            //Notify Bar
            if (FeedbackModel.Menu == "Menus stored" || FeedbackModel.Menu == "Menus cleared")
            {
                // Only the two store and clear confirmations also light the notify bar, which has
                // its own timer and ClearNotify callback.
                FeedbackModel.NotifyDisplay = true;

                if (notifyTimer == null)
                {
                    notifyTimer = new AppTimer(TimeSpan.FromSeconds(_tmpPeriod), ClearNotify);
                    notifyTimer.Start();
                }
                else
                {
                    notifyTimer.Restart();
                }
            }
            RaiseUpdate();
        }

        /// <summary>
        /// Timer callback that stops and forgets the display timer, then hides the temporary
        /// display. It raises no update event.
        /// </summary>
        void ClearTemp()
        {
            if (displayTimer != null) displayTimer.Stop();
            displayTimer = null;
            FeedbackModel.TmpDisplay = false;
        }

        /// <summary>
        /// Follows the same pattern for the notify bar and its timer.
        /// </summary>
        void ClearNotify()
        {
            if (notifyTimer != null) notifyTimer.Stop();
            notifyTimer = null;
            FeedbackModel.NotifyDisplay = false;
        }

        double SetVolumeProgress(string volume)
        {
            double volumeProgress;
            if(volume == "99") //Max
            {
                volumeProgress = 1;
            }
            else
            {
                volumeProgress = Convert.ToDouble(volume) / 100;
            }
            return volumeProgress;
        }
    }
}
