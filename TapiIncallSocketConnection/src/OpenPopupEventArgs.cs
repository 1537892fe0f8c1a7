/*
 * Carries the data for one incoming-call popup to the ShowIncallPopup handler. It is a read-only
 * wrapper around an OpenPopupEventParameter, whose public fields hold the popup's width, height,
 * timeout in seconds, position code, call numbers and call identity. Alongside these sits a
 * Content object with the texts and flags that the popup shows and passes on.
 */
using System;
namespace TapiIncallSocketConnection
{
    public class OpenPopupEventArgs : EventArgs
    {
        private OpenPopupEventParameter parameter;

        public OpenPopupEventArgs(OpenPopupEventParameter param)
        {
            this.parameter = param;
        }

        public OpenPopupEventParameter Parameter
        {
        get { return parameter; }
        }

        public class OpenPopupEventParameter
        {
            /// <summary>
            /// IncallForm reads its header line, its date text, the call identity and
            /// OpenPhonecallAtConnect from this object.
            /// </summary>
            public Content content;
            public int popupHeight;
            public int popupWidth;
            public int popupTimeout;
            public int popupPosition;
            public string source;
            public string callIdentity;
            public string calledNumber;
            public string callerNumber;
        }

        public class Content
        {
            public string CalledNumber { get; set; }
            public string CallerNumber { get; set; }
            public string PopupLine { get; set; }
            public string TapiLine { get; set; }
            public string UserLanguageCode { get; set; }
            public string PopupDatetime { get; set; }
            public int Count { get; set; }
            public bool OpenPhonecallAndDataset { get; set; }
            public bool OpenPhonecallAtConnect { get; set; }
            public string CallIdentity { get; set; }
            public string Log { get; set; }
        }
    }
}
