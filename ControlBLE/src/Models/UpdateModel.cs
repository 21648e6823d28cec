/*
 * Runs a firmware update over a text command channel and publishes its progress for data binding.
 * UpdateModel sends "?FUA" queries and "#FUP" commands through the Base object passed to its
 * constructor, then splits the query replies into fields with a StringParser. The three handel
 * methods take notice strings from their caller and split them the same way. They store the fields
 * in properties whose setters raise PropertyChanged, so a bound view reacts to start, progress and
 * end notices. Replies or notices with too few fields are dropped or reported as errors rather
 * than throwing.
 */
using Plugin.BLE.Abstractions.Contracts;
using System;
using System.Threading.Tasks;


namespace ControlBLE.Models
{
    /// <summary>
    /// Parsed fields of one start or end notice. A start fills UpdateType and UpdateVersion, and an
    /// end fills UpdateType and UpdateComplete, leaving the other string null.
    /// </summary>
    public class UpdatingModel : MvvmHelpers.BaseViewModel
    {
        public string UpdateType { get; set; }
        public string UpdateVersion { get; set; }
        public string UpdateComplete { get; set; }
    }

    /// <summary>
    /// Result of the combined "?FUA" query. Main and Net hold the first two reply fields, and
    /// IsError is set instead when there is no reply or fewer than two fields.
    /// </summary>
    public class UpdateCheckModel
    {
        public string Main { get; set; }
        public string Net { get; set; }
        public bool IsError { get; set; }
    }
    public class UpdateModel : MvvmHelpers.BaseViewModel
    {
        private UpdatingModel updateStart;
        public UpdatingModel UpdateStart
        {
            get { return updateStart; }
            set { updateStart = value; OnPropertyChanged("UpdateStart"); }
        }

        private string updateProgress;
        public string UpdateProgress
        {
            get { return updateProgress; }
            set { updateProgress = value; OnPropertyChanged("UpdateProgress"); }
        }

        private UpdatingModel updateEnd;
        public UpdatingModel UpdateEnd
        {
            get {  return updateEnd; }
            set { updateEnd = value; OnPropertyChanged("UpdateEnd"); }
        }

        private bool isFUP;
        public bool IsFUP
        {
            get { return isFUP; }
            set { isFUP = value; OnPropertyChanged("IsFUP"); }
        }

        private bool isFUS;
        public bool IsFUS
        {
            get { return isFUS; }
            set { isFUS = value; OnPropertyChanged("IsFUS"); }
        }

        private bool isFUE;
        public bool IsFUE
        {
            get { return isFUE; }
            set { isFUE = value; OnPropertyChanged("IsFUE"); }
        }

        /// <summary>
        /// The channel that every query and command goes through; the caller supplies it and it is
        /// not created here.
        /// </summary>
        private Base command;
        private StringParser stringParser;
        public UpdateModel(Base command)
        {
            this.command = command;
            stringParser = new StringParser();
        }

        /// <summary>
        /// Handles a start notice: a split of ["A", "1.2"] yields UpdateStart with UpdateType "A"
        /// and UpdateVersion "1.2".
        /// </summary>
        public void handelFUS_ResposneParameter(string value)
        {
            string[] result = stringParser.SmartSplit(value);

            // With fewer than two fields the notice is dropped, so the properties keep their
            // previous values and no change notice is raised.
            if (result.Length < 2)
            {
                return;
            }


            // A fresh object is assigned rather than mutating the old one, so the setter raises a
            // change notice for every start notice.
            // Filled before it is assigned: listeners read it as soon as the change is raised.
            UpdateStart = new UpdatingModel { UpdateType = result[0], UpdateVersion = result[1] };
        }

        public void handelFUP_ResposneParameter(string value)
        {
            string[] result = stringParser.SmartSplit(value);

            if (result.Length < 2)
            {
                return;
            }

            // Only the second field is kept, so for ["A", "42"] UpdateProgress becomes "42". The
            // setter raises on every assignment, so a repeated value still notifies listeners.
            UpdateProgress = result[1];
        }

        public void handelFUE_ResposneParameter(string value)
        {
            string[] result = stringParser.SmartSplit(value);

            if (result.Length < 2)
            {
                return;
            }

            // As with the start notice, a new object is assigned, but here result[1] is stored as
            // UpdateComplete instead of a version.
            UpdateEnd = new UpdatingModel { UpdateType = result[0], UpdateComplete = result[1] };
        }

        public async Task<UpdateCheckModel> CheckFirmwareUpdate()
        {
            UpdateCheckModel rm = new UpdateCheckModel();

            string send = $"?FUA";
            string content = await command.GetQuery(send);

            // A null reply is reported through IsError and leaves Main and Net null, so callers
            // must check IsError before reading them.
            if (content == null)
            {
                rm.IsError = true;
                return rm;
            }

            string[] result = stringParser.SmartSplit(content);

            // A reply that splits into a single field counts as an error, not as a partial answer;
            // any fields after the second are ignored.
            if (result.Length < 2)
            {
                rm.IsError = true;
                return rm;
            }


            rm.Main = result[0];
            rm.Net = result[1];

            return rm;
        }

        /// <summary>
        /// Queries one target by adding 0 to "?FUA" and returns the first reply field. It returns
        /// the literal string "error" when there is no reply or the reply splits into nothing, and
        /// callers can only detect failure by comparing against that string.
        /// </summary>
        public async Task<string> CheckFirmwareUpdate_Main()
        {
            string send = $"?FUA 0";
            string content = await command.GetQuery(send);

            if (content == null)
            {
                return "error";
            }

            string[] result = stringParser.SmartSplit(content);

            if (result.Length == 0)
            {
                return "error";
            }


            return result[0];
        }

        /// <summary>
        /// Same steps with argument 1; result[0] is the first field of this reply, not the Net
        /// field of the combined query.
        /// </summary>
        public async Task<string> CheckFirmwareUpdate_Net()
        {
            string send = $"?FUA 1";
            string content = await command.GetQuery(send);

            if (content == null)
            {
                return "error";
            }

            string[] result = stringParser.SmartSplit(content);

            if (result.Length == 0)
            {
                return "error";
            }


            return result[0];
        }

        /// <summary>
        /// Sends "#FUP" without an argument and returns SendCommand's bool unchanged.
        /// </summary>
        public async Task<bool> StartUpdate()
        {
            string send = $"#FUP";

            bool result = await command.SendCommand(send);

            return result;
        }


        /// <summary>
        /// These variants add argument 0 or 1, the same values the "?FUA 0" and "?FUA 1" queries
        /// use.
        /// </summary>
        public async Task<bool> StartUpdate_Main()
        {
            string send = $"#FUP 0";

            bool result = await command.SendCommand(send);

            return result;
        }

        public async Task<bool> StartUpdate_Net()
        {
            string send = $"#FUP 1";

            bool result = await command.SendCommand(send);

            return result;
        }




    }


}
