/*
 * Routes each received line to the status object that handles it. MessageParser first resets the
 * ping timer and passes the sender's address to the feedback and legend status objects, so any
 * line, recognised or not, counts as a sign of life. It then dispatches on the first four
 * characters, upper-cased. Lines starting with "!" go to response handlers, most "*" replies are
 * matched and left alone, and "#PNG" is answered.
 */
using MvvmHelpers;
using ControlTCP.Utils;
using System;
using ControlTCP.Models;

namespace ControlTCP
{
    public class Parser
    {
        private Base Client;
        private ConnectionStatus ConnectionStatus;
        private FeedbackStatus FeedbackStatus;
        private MSRLegendsStatus MSRLegendsStatus;
        private MenusStatus MenusStatus;

        public Parser(Base client, FeedbackStatus feedbackStatus, MenusStatus menusStatus, MSRLegendsStatus msrLegendsStatus, ConnectionStatus connectionStatus)
        {
            Client = client;
            FeedbackStatus = feedbackStatus;
            ConnectionStatus = connectionStatus;
            MSRLegendsStatus = msrLegendsStatus;
            MenusStatus = menusStatus;
        }

        public void MessageParser(string ip, string msg)
        {
          
            // This runs before the length check, so even short lines restart the 45-second ping
            // timer.
            ConnectionStatus.ResetPing();
            FeedbackStatus.ControlIP(ip);
            MSRLegendsStatus.ControlIP(ip);
            // A line shorter than 4 characters carries no command and is ignored.
            if (msg.Length < 4)
                return;
            // Upper-casing lets "!off\n" match "!OFF"; the handlers still receive the original
            // msg.
            string cmd = msg.Substring(0, 4).ToUpper();
            switch (cmd)
            {
                //Identification Informations
                case "!PID":
                    FeedbackStatus.PID_Response(msg);
                    break;
                // Matched but not passed on; SendQuery_Async still sees the line through Base's
                // last-line field.
                case "*PID":
                    
                    break;

                //Common Responses
                case "!SRC":
                    FeedbackStatus.SRC_Response(msg);
                    break;
                case "!OFF":
                    FeedbackStatus.OFF_Response();
                    break;
                case "!VMU":
                    FeedbackStatus.VMU_Response(msg);
                    break;

                //OSD
                case "!MFC":
                // "!MFC" shares "!MVC"'s handling, and both reach the menus and the feedback
                // model.
                case "!MVC":
                    MenusStatus.MENUFOCUS_Response(msg);
                    FeedbackStatus.MENUFOCUS_Response(msg);
                    break;
                
                case "!TMP":
                    FeedbackStatus.TMP_Response(msg);
                    break;
 
                case "!ASC":
                    FeedbackStatus.AGS_Response(msg);
                    break;

                //Menus
                case "!MRE":
                    // "!MRE" triggers a fresh menu query through the client rather than parsing
                    // msg.
                    MenusStatus.Query_MenusStatus(Client);
                    break;

                //SOURCE
                case "!SLC":
                    // Hands over the client, not msg, so the legends are fetched again.
                    MSRLegendsStatus.SLC_Response(Client);
                    break;
                
                //Level Control
                
                case "!ZNC":
                    FeedbackStatus.ZNC_Response(msg);
                    break;
                // Ping Keep Alive
                case "!ARV":
                    ConnectionStatus.ARV_Response();
                    break;
                // Listed so these replies pass through with no effect here; waiting query and
                // action callers still receive them.
                case "*GSL":
                case "*MGF":
                case "*MGV":
                case "*PGS":
                case "*AGS":
                    break;
                case "*PNG":
                    ConnectionStatus.PNG_Response();
                    break;
                // A ping from the device is answered with "#PNG".
                case "#PNG":
                    ConnectionStatus.PNG_Send();
                    break;
            }
        }
    }
}
