/*
 * Gathers the application's shared limits and ranges as constants, with static helpers that check
 * formula names and convert values between ranges. Each conversion helper first clamps its input
 * with restrainValue and then applies a linear map. As a result, out-of-range input yields the
 * nearest bound of the target range rather than a value outside it.
 */
using System;
using System.IO;

namespace LE.Model
{
    public class Constants
    {
        public const string CLIPBOARD_DATA_EMITTERS = "Emitters";
        public const string CLIPBOARD_DATA_RECEPTORS = "Receptors";

        public const string SYSTEMINFO_NA = "N/A";

        public const int OSC_UNIVERSE_ID = 17;

        public const double MIN_VOLUME = 0.0;
        public const double MAX_VOLUME = 100.0;
        public const double MIN_PERCENT = 0.0;
        public const double MAX_PERCENT = 100.0;
        public const double SPAN_PERCENT = 100.0;
        /// <summary>
        /// Double.MinValue is the most negative double, not the smallest positive one, so it sorts
        /// below any real activation.
        /// </summary>
        public const double NOT_ACTIVATED_SQUARE = Double.MinValue;
        public const int MIN_ACTIVATION = -100;
        public const int NEUTRAL_ACTIVATION = -100;
        public const int MAX_ACTIVATION = 100;
        /// <summary>
        /// Equals MAX_ACTIVATION minus MIN_ACTIVATION, and the activation scaling helpers divide or
        /// multiply by it, so it must be changed together with those bounds.
        /// </summary>
        public const double SPAN_ACTIVATION = 200.0;
        public const double MIN_NORMALIZED_ACTIVATION = 0.0;
        public const double MAX_NORMALIZED_ACTIVATION = 1.0;
        public const int FORMULA_HISTORY_SIZE = 2000;

        public const double MIN_FADE_TIME = 0.0;
        public const double MAX_FADE_TIME = 100.0;
        public const double MIN_WEBJAMS_VALUE = 0.0;
        public const double MAX_WEBJAMS_VALUE = 1000.0;
        public const double MIN_SOUND_VOLUME = 0.1;
        public const double MAX_SOUND_VOLUME= 2.0;
        public const int MIN_SLIDER_FADE_SPEED = 1;
        public const int MAX_SLIDER_FADE_SPEED = 10;

        public const double MIN_TIMEMULTIPLIER = 0.0;
        public const double MAX_TIMEMULTIPLIER = 5.0;
        public const double MIN_SOUND = 0.0;
        public const double MAX_SOUND = 100.0;
        public const int MIN_POSITION = 0;
        public const int GRID_WIDTH = 45;
        public const int GRID_HEIGHT = 40;
        public const int MAX_GRID_WIDTH = 45;
        public const int MAX_GRID_HEIGHT = 40;

        public const int MIN_MIDI_VALUE = 0;
        public const int MAX_MIDI_VALUE = 127;
        public const int MIN_PRIORITY = 0;
        public const int MAX_PRIORITY = 100;

        public const int FORMULA_SCOPE_NORMAL = 0;
        public const int FORMULA_SCOPE_SCENE_VOLUME = 3;
        public const int FORMULA_SCOPE_SCENE_BASE = 2;
        public const int FORMULA_SCOPE_SCENE_SPACIAL = 1;
        public const int FORMULA_SCOPE_USER_SLIDER = 97;
        public const int FORMULA_SCOPE_MASTER_SLIDER = 98;
        public const int FORMULA_SCOPE_GLOBAL = 99;
        public const int FORMULA_SCOPE_OUTPUT = 100;
        public const int FORMULA_SCOPE_ATTRIBUTE = 101;

        public const int FIXTURE_MAX_ID_LENGTH = 3;

        /// <summary>
        /// Builds the path only; the folder is neither created nor checked here.
        /// </summary>
        public static string getDataDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jalromex");
        }

        /// <summary>
        /// Lowercases and trims before checking, so ' Foo.Bar1 ' comes back as 'foo.bar1'. A name
        /// of only spaces becomes empty and throws, and the first character rejected by
        /// isValidFormulaNameChar throws with that character in the message.
        /// </summary>
        public static string validateFormulaNameSyntax(string name)
        {
            string s = name.ToLower().Trim();

            if (s.Length == 0)
            {
                throw new Exception("Name cannot be empty");
            }

            foreach (char c in s)
            {
                if (!isValidFormulaNameChar(c))
                {
                    throw new Exception("Invalid character '" + c + "'");
                }
            }

            return s;
        }

        /// <summary>
        /// Accepts letters, digits and the dot; char.IsLetterOrDigit also admits non-ASCII letters
        /// and digits.
        /// </summary>
        public static bool isValidFormulaNameChar(char c)
        {
            if (c == ' ')
            {
                return false;
            }
            else if (!(char.IsLetterOrDigit(c) || (c == '.')))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// An empty word yields true, since no character fails the test.
        /// </summary>
        public static bool isAllLetters(string word)
        {
            foreach (char c in word)
            {
                if (!char.IsLetter(c))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Checks min before max, so if min exceeds max, a value below min returns min. A NaN value
        /// fails both comparisons and comes back as NaN.
        /// </summary>
        public static double restrainValue(double value, double min, double max)
        {
            if (value < min)
            {
                return min;
            }
            else if (value > max)
            {
                return max;
            }
            else
            {
                return value;
            }
        }

        public static double scaleFromActivationRange(double activation, double min, double max)
        {
            activation = restrainValue(activation, MIN_ACTIVATION, MAX_ACTIVATION);
            // Example: activation 0 mapped into 0..255 gives (0 + 100) / 200 * 255 = 127.5, while
            // -100 maps to min and 100 to max.
            return (activation - MIN_ACTIVATION) / SPAN_ACTIVATION * (max - min) + min;
        }

        public static double scaleFromPercentRange(double percent, double min, double max)
        {
            percent = restrainValue(percent, MIN_PERCENT, MAX_PERCENT);
            // Example: 50 percent mapped into 10..20 gives 50 / 100 * 10 + 10 = 15.
            return percent / MAX_PERCENT * (max - min) + min;
        }

        public static double scaleToActivationRange(double value, double min, double max)
        {
            value = restrainValue(value, min, max);
            // Inverse of scaleFromActivationRange. It needs max different from min, since equal
            // bounds make the division 0 / 0. Example: 127.5 in 0..255 gives 0.5 * 200 - 100 = 0.
            return (value - min) / (max - min) * SPAN_ACTIVATION + MIN_ACTIVATION;
        }


        public static double scaleToPercentRange(double value, double min, double max)
        {
            value = restrainValue(value, min, max);
            // Example: 15 in 10..20 gives 0.5 * 100 = 50.
            return (value - min) / (max - min) * SPAN_PERCENT;
        }


        public static double scale(double value, double min, double max, double toMin, double toMax)
        {
            value = restrainValue(value, min, max);
            // General form of the helpers above. It also needs max different from min, and a value
            // outside min..max lands on toMin or toMax.
            return (value - min) / (max - min) * (toMax - toMin) + toMin;
        }
    }
}
