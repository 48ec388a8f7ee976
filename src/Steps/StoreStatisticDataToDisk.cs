/*
 * Appends one semicolon-separated line of all current statistic values to a CSV file for each
 * processed item. A header of statistic names is written first, and again whenever the number of
 * statistics changes. Every FileName assignment, including the one in the constructor, closes the
 * current writer and saves any existing file under a GUID-named copy. It then deletes that file
 * and opens a fresh one. A reset flushes and closes the writer and reopens the same name, so each
 * reset starts a new file with a new header.
 */
using Emgu.CV;
using teltetro.Services;
using Sebarf.Diagnostics.Interfaces;
using Sebarf.Services.Interfaces;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;

namespace teltetro.Steps
{
    public class StoreStatisticDataToDisk : ProcessStepWithMeasurement<Object>
    {


        /// <summary>
        /// The statistic count at the time of the last header, compared on each line to notice
        /// added or removed statistics.
        /// </summary>
        private int m_countStatisticsValues;
        private StreamWriter m_file;
        private String m_fileName;
        private Boolean m_isHeaderWritten;

        [ConfigurabelStringValue(Name="Filename")]
        public String FileName 
        {
            get
            {
                return m_fileName;
            }
            // Setting the name opens the file immediately, so every assignment replaces the
            // current file.
            set
            {
                m_fileName = value;

                OpenFileForWriting(value);
            }
        }

        /// <summary>
        /// Each assignment adds another OnReset subscription.
        /// </summary>
        [ServiceRequest]
        public IResetHandlerService ResetHandlerService
        {
            set { value.Reset += (OnReset); }
        }

        [ServiceRequest]
        public IStatisticValuesLocatorService StatisticValuesLocatorService { get; set; }


        [ConfigurabelBooleanValue(Name="IsEnable")]
        public Boolean IsEnable { get; set; }


        private void OpenFileForWriting(String value)
        {
            if (m_file != null)
            {
                m_file.Close();
            }

            try
            {
                // The copy gets a GUID name relative to the current directory, and the original is
                // then deleted, so AppendText starts from an empty file.
                if (File.Exists(m_fileName))
                {
                    File.Copy(m_fileName, Guid.NewGuid() + ".csv");
                    File.Delete(m_fileName);
                }

                // Any failure leaves m_file as it was. After a Close above it may be a closed
                // writer, not null, and nothing is written until a reset opens the file.
                m_file = File.AppendText(value);
            }
            catch (Exception e)
            {
                Logger.WriteInformation("The statistics file could not be opened: " + e.Message);
            }
        }


        public StoreStatisticDataToDisk()
        {
            // The default is StatisticData.csv in the current working directory.
            FileName = Directory.GetCurrentDirectory() + @"\StatisticData.csv";
        }

        protected override Object OnProcess(Object toProcess)
        {
            // A closed writer has no stream left.
            if (this.IsEnable && m_file != null && m_file.BaseStream != null)
            {
                ObservableCollection<StatisticValueEntry> entries = StatisticValuesLocatorService.StatisticsValues;
                StringBuilder line = new StringBuilder();

                //when number has changed needs refresh of header
                if (m_countStatisticsValues != entries.Count)
                {
                    m_isHeaderWritten = false;
                }

                // The header and the values share one StringBuilder. AppendLine ends the header,
                // so a single WriteLine writes both lines.
                if (!m_isHeaderWritten)
                {
                    foreach (StatisticValueEntry entry in entries)
                    {
                        line.Append(entry.Name);
                        line.Append(";");
                    }

                    line.AppendLine();
                    m_isHeaderWritten = true;

                    m_countStatisticsValues = entries.Count;
                    
                }

                // Values are written in the same order as the header names. Each is followed by
                // ';', so every line ends with a trailing semicolon.
                foreach (StatisticValueEntry entry in entries)
                {
                    line.Append(entry.Value);
                    line.Append(";");
                }

                m_file.WriteLine(line.ToString());
                // Flushing after every line puts each record on disk without waiting for the
                // writer to close.
                m_file.Flush();

                m_countStatisticsValues = entries.Count;
              

            }

            return toProcess;
        }

        /// <summary>
        /// A reset reopens the file only when a writer exists, so if no file was ever opened,
        /// nothing happens.
        /// </summary>
        void OnReset(object sender, EventArgs e)
        {
            if (m_file != null)
            {
                // Errors while flushing or closing are ignored so the reopen below still runs.
                try
                {
                    m_file.Flush();
                    m_file.Close();
                }
                catch
                {
                }
                // Clearing the flag makes the first line of the new file a header.
                m_isHeaderWritten = false;
                OpenFileForWriting(m_fileName);
            }
        }
    
    
        
    }

}
