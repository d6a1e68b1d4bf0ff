using System;


namespace Rem.InsightService
{

    /// <summary>
    /// Represents a data collection action.
    /// </summary>
    public class DataPointCollection
    {
        /// <summary>
        ///  A key used as a folder name in ZIP file.
        /// </summary>
        public string DataPath { get; private set; }
        public string Status { get; private set; }
        public string ErrorMsg { get; private set; }
        public int Duration { get; private set; }


        private DateTime mStartTime;
        private bool mStarted = false;


        /// <summary>
        /// Creates a new instance of DataPointCollection.
        /// </summary>
        public DataPointCollection()
        {
            DataPath = null;
            Status = "N/A";
            ErrorMsg = null;
            Duration = 0;
        }


        /// <summary>
        /// With bStart true the timer starts at once and Status is "OK". Otherwise Start() must be
        /// called before SetError, UpdateTime or Finish have any effect.
        /// </summary>
        public DataPointCollection(string dataPath, bool bStart = false)
        {
            DataPath = dataPath;
            ErrorMsg = null;
            Duration = 0;

            if (bStart)
            {
                mStartTime = DateTime.Now;
                mStarted = true;
                Status = "OK";
            }
            else
            {
                Status = "N/A";
            }
        }

        /// <summary>
        /// Starts collecting a data for datapoint.
        /// </summary>
        /// <param name="name">DataPath</param>
        public void Start(string name = "")
        {
            // A second Start while running is ignored, so the first start time and DataPath are
            // kept. An empty name keeps an existing DataPath and falls back to "Unknown" only when
            // none is set.
            if (!mStarted)
            {
                if (string.IsNullOrEmpty(name))
                {
                    if (string.IsNullOrEmpty(DataPath))
                        DataPath = "Unknown";
                }
                else
                    DataPath = name;

                Status = "OK";
                mStartTime = DateTime.Now;
                mStarted = true;
            }
        }


        /// <summary>
        /// Represents an error for data builidng.
        /// </summary>
        /// <param name="errMsg">Error message</param>
        public void SetError(string errMsg)
        {
            if (mStarted)
            {
                Status = "ERROR";
                ErrorMsg = errMsg;
                // Finish clears the started flag, so a later SetError or Finish changes nothing
                // and the first error is kept.
                Finish();
            }
        }

        /// <summary>
        /// Updates the data builidng duration without finishing it.
        /// </summary>
        public void UpdateTime()
        {
            if (mStarted)
            {
                DateTime currTime = DateTime.Now;
                // Whole milliseconds since Start. The cast truncates, so 1234.9 ms gives 1234.
                Duration = (int)(currTime - mStartTime).TotalMilliseconds;
            }
        }

        /// <summary>
        /// Resets the settings and Start() must be called to restart.
        /// </summary>
        public void Reset()
        {
            // DataPath and the old start time are kept. ErrorMsg becomes an empty string, not null
            // as in the constructors.
            Status = "N/A";
            ErrorMsg = "";
            Duration = 0;
            mStarted = false;
        }

        /// <summary>
        /// Finishes the data building
        /// </summary>
        public void Finish()
        {
            if (mStarted)
            {
                DateTime currTime = DateTime.Now;
                Duration = (int)(currTime - mStartTime).TotalMilliseconds;
                mStarted = false;
            }
        }
    }

}
