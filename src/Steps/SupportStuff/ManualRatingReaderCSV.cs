/*
 * Reads manual ratings from a semicolon-separated file into a list of values, noting the smallest
 * and largest value and the frame number of the first row. Init sets the file and clears earlier
 * results, ReadCSV fills them, and Reset clears them again with no file set.
 */
using System.Collections.Generic;
using System.IO;

namespace teltetro.Steps.SupportStuff
{
    class ManualRatingReaderCSV
    {
        private string file;

        public int? RatingManualStartFrame { get; set; }

        public List<int> lRatingManual { get; set; }

        public int MaxVal { get; set; }

        public int MinVal { get; set; }

        public ManualRatingReaderCSV()
        {
            Init(null);
        }

        public void Init(string pFile)
        {
            this.file = pFile;
            this.Init();
        }

        private void Init()
        {
            lRatingManual = new List<int>();
            RatingManualStartFrame = null;
            MaxVal = 0;
            // These are start values that read values replace. With no data rows, MinVal stays
            // int.MaxValue and MaxVal stays 0; MaxVal also stays 0 if every value is negative.
            MinVal = int.MaxValue;
        }

        public void ReadCSV()
        {
            try
            {
                // A missing file, or no file set, leaves the results empty without error.
                if (!File.Exists(this.file))
                {
                    return;
                }

                using (FileStream fs = File.Open(this.file, FileMode.Open))
                {
                    using (StreamReader reader = new StreamReader(fs))
                    {
                        // The first line is always skipped as a header; later lines starting with
                        // "FrameNr" are skipped as well.
                        reader.ReadLine();
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Example: rows "12;3" and "13;7" give start frame 12, values 3 and 7,
                            // MinVal 3 and MaxVal 7. Later frame numbers are parsed but not
                            // stored.
                            string[] columns = line.Split(';');
                            if (columns[0] == "FrameNr")
                            {
                                continue;
                            }
                            // A non-number throws FormatException, and a line with one column
                            // throws IndexOutOfRangeException; either way, the rows read so far
                            // stay in the results.
                            int framenr = int.Parse(columns[0]);
                            int value = int.Parse(columns[1]);
                            if (value < MinVal)
                            {
                                MinVal = value;
                            }
                            if (value > MaxVal)
                            {
                                MaxVal = value;
                            }
                            // The first frame number of the file is the start frame.
                            if (RatingManualStartFrame == null)
                            {
                                RatingManualStartFrame = framenr;
                            }
                            lRatingManual.Add(value);
                        }
                    }
                }
            }
            catch
            {
                // Rethrows the exception unchanged.
                throw;
            }
        }

        public void Reset()
        {
            this.Init(null);
        }
    }
}
