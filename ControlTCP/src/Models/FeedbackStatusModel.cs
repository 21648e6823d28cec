/*
 * Holds one FeedbackStatus, created once and shared through the static, read-only feedbackStatus
 * property.
 */
namespace ControlTCP.Models
{
    public class FeedbackStatusModel
    {
        private static readonly FeedbackStatus _feedbackStatus = new FeedbackStatus();
        public static FeedbackStatus feedbackStatus
        {
            get
            {
                return _feedbackStatus;
            }
        }
    }
}
