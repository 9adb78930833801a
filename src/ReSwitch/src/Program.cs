/*
 * Lets a user change the primary display's resolution from the console and optionally change it
 * back. Main reads the current width and height once. It then lists the distinct modes that
 * GetSupportedResolutions gets from EnumDisplaySettings, or asks for a width and height when none
 * come back, and it loops only while the user picks the size already in use and asks to choose
 * again. After a 60-second countdown, ChangeResolution starts from the current mode, swaps in the
 * new width and height, tests the result and then applies it; the same method restores the saved
 * size on request. The DEVMODE struct is the shared layout that every User32 call fills and passes
 * by reference.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;

namespace ResolutionChangerCLI
{
    class Program
    {
        // Constants for EnumDisplaySettings
        private const int ENUM_CURRENT_SETTINGS = -1;
        private const int ENUM_REGISTRY_SETTINGS = -2;

        // Constants for DEVMODE structure
        private const int CCHDEVICENAME = 32;
        private const int CCHFORMNAME = 32;

        // Flags for ChangeDisplaySettings
        private const int CDS_UPDATEREGISTRY = 0x00000001;
        private const int CDS_TEST = 0x00000002;

        // Return values for ChangeDisplaySettings
        private const int DISP_CHANGE_SUCCESSFUL = 0;
        private const int DISP_CHANGE_FAILED = -1;

        // DEVMODE structure
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct DEVMODE
        {
            /// <summary>
            /// Fields keep declaration order and use ANSI strings, so Marshal.SizeOf of this struct
            /// is the value callers put in dmSize before each EnumDisplaySettings call; each string
            /// is an inline buffer of 32 characters.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public int dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHFORMNAME)]
            public string dmFormName;
            public short dmLogPixels;
            public short dmBitsPerPel;
            /// <summary>
            /// Width and height in pixels are the only fields this program reads, compares or
            /// changes; every other field is carried over from the mode that EnumDisplaySettings
            /// fills.
            /// </summary>
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
        }

        // P/Invoke declarations
        private class User32
        {
            /// <summary>
            /// Every call here passes a null device name. For a rising mode number, a zero return
            /// marks the end of the list; for the current-settings index it means the read failed.
            /// </summary>
            [DllImport("user32.dll", CallingConvention = CallingConvention.Winapi)]
            public static extern int EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

            [DllImport("user32.dll", CallingConvention = CallingConvention.Winapi)]
            public static extern int ChangeDisplaySettings(ref DEVMODE devMode, int flags);
        }

        static void Main()
        {
            Console.Title = "ReSwitch - Version 5";
            Console.WriteLine("ReSwitch is an application designed to easily adjust and revert the primary display resolution. It can function as a standalone tool, but its main purpose is to integrate with the Low Specs Experience, automatically applying and reverting resolution settings as required by its optimizations. Support email: support@display-tools.example.");
            Console.WriteLine("\nSupported resolutions:");

            // The size saved here is what the restore step later returns to; it is read once,
            // before the loop, so a retry does not change it.
            if (!GetCurrentResolution(out int currentWidth, out int currentHeight))
            {
                Console.WriteLine("Error: Could not get current display settings.");
                return;
            }

            while (true)
            {
                // Sorted by width, then height, so modes 1280x720, 1024x768 and 1280x1024 are
                // listed as 1024x768, 1280x720, 1280x1024; the list is fetched again on each pass
                // of the loop.
                List<DEVMODE> supportedResolutions = GetSupportedResolutions()
                     .OrderBy(r => r.dmPelsWidth)
                     .ThenBy(r => r.dmPelsHeight)
                     .ToList();

                DEVMODE selectedMode;

                if (supportedResolutions.Count == 0)
                {
                    Console.WriteLine("No supported resolutions were detected.");
                    Console.Write("Enter resolution width: ");
                    if (!int.TryParse(Console.ReadLine(), out int width) || width <= 0)
                    {
                        Console.WriteLine("Invalid width.");
                        return;
                    }

                    Console.Write("Enter resolution height: ");
                    if (!int.TryParse(Console.ReadLine(), out int height) || height <= 0)
                    {
                        Console.WriteLine("Invalid height.");
                        return;
                    }

                    // A hand-made mode holds only size and resolution, which is enough because
                    // ChangeResolution takes just the width and height and fills everything else
                    // from the current mode.
                    selectedMode = new DEVMODE
                    {
                        dmSize = (short)Marshal.SizeOf(typeof(DEVMODE)),
                        dmPelsWidth = width,
                        dmPelsHeight = height
                    };
                }
                else
                {
                    for (int i = 0; i < supportedResolutions.Count; i++)
                    {
                        Console.WriteLine($"{i + 1}. {supportedResolutions[i].dmPelsWidth} x {supportedResolutions[i].dmPelsHeight}");
                    }

                    Console.Write("\nSelect a resolution number: ");
                    // Choices are shown starting from 1, so a valid entry runs from 1 to Count and
                    // maps to index selection - 1; any other or non-numeric input ends the
                    // program.
                    if (!int.TryParse(Console.ReadLine(), out int selection) || selection < 1 || selection > supportedResolutions.Count)
                    {
                        Console.WriteLine("Invalid selection.");
                        return;
                    }

                    selectedMode = supportedResolutions[selection - 1];
                }

                // Picking the size already in use is the only path that repeats the loop; the
                // null-conditional read treats closed input as a no, and the program exits.
                if (selectedMode.dmPelsWidth == currentWidth &&
                    selectedMode.dmPelsHeight == currentHeight)
                {
                    Console.WriteLine($"\nThe resolution {selectedMode.dmPelsWidth} x {selectedMode.dmPelsHeight} is already set.");
                    Console.Write("Do you want to choose a different resolution? (Y/N): ");
                    string retryChoice = Console.ReadLine()?.Trim().ToUpper();
                    if (retryChoice == "Y")
                    {
                        Console.Clear();
                        Console.WriteLine("ReSwitch - Version 5\n");
                        continue;
                    }
                    else
                    {
                        Console.WriteLine("Exiting without changes.");
                        return;
                    }
                }

                // Limpa e mostra os avisos finais
                Console.Clear();
                Console.WriteLine($"The resolution {selectedMode.dmPelsWidth} x {selectedMode.dmPelsHeight} will take effect in 60 seconds.");
                Console.WriteLine("Start your game now!");

                // Contagem regressiva de 60 segundos
                for (int i = 60; i >= 1; i--)
                {
                    // The carriage return rewrites the same console line each second, and Sleep
                    // blocks for 60 one-second steps before any change is attempted.
                    Console.Write($"\rResolution changes in: {i} seconds...");
                    System.Threading.Thread.Sleep(1000);
                }

                // Aplica a nova resolução
                Console.WriteLine("\n\nAttempting to change resolution...");
                // A false result ends the program at once, without asking about a restore.
                bool success = ChangeResolution(selectedMode.dmPelsWidth, selectedMode.dmPelsHeight);
                if (!success)
                {
                    Console.WriteLine("Error: Resolution change failed. The resolution may not be supported.");
                    return;
                }

                // Antes da pergunta: limpa tudo e mostra sucesso
                Console.Clear();
                Console.WriteLine($"Resolution changed to {selectedMode.dmPelsWidth} x {selectedMode.dmPelsHeight} successfully.\n");

                // Pergunta se deseja restaurar
                Console.Write($"Do you want to restore the original resolution ({currentWidth} x {currentHeight})? (Y/N): ");
                string restoreChoice = Console.ReadLine()?.Trim().ToUpper();
                if (restoreChoice == "Y")
                {
                    // Restoring reuses ChangeResolution with the size saved at start, so the rest
                    // of the mode again comes from whatever mode is current at that moment.
                    if (ChangeResolution(currentWidth, currentHeight))
                        Console.WriteLine($"Original resolution restored: {currentWidth} x {currentHeight}");
                    else
                        Console.WriteLine("Error: Could not restore original resolution.");
                }
                else
                {
                    Console.WriteLine("Original resolution not restored. Exiting.");
                }

                // Every path that reaches here leaves the loop; only the retry branch above
                // continues it.
                break;
            }
        }

        /// <summary>
        /// Walks mode numbers from 0 upward until EnumDisplaySettings returns zero, keeping the
        /// first mode seen for each width and height pair, so modes that differ only in colour
        /// depth or refresh rate appear once; the list comes back in enumeration order.
        /// </summary>
        private static List<DEVMODE> GetSupportedResolutions()
        {
            DEVMODE dm = new DEVMODE();
            dm.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));
            List<DEVMODE> uniqueResolutions = new List<DEVMODE>();

            int modeNum = 0;
            while (User32.EnumDisplaySettings(null, modeNum, ref dm) != 0)
            {
                if (!uniqueResolutions.Any(r => r.dmPelsWidth == dm.dmPelsWidth &&
                                                  r.dmPelsHeight == dm.dmPelsHeight))
                {
                    // DEVMODE is a struct, so Add stores a copy, and the next call can overwrite
                    // dm without changing saved entries.
                    uniqueResolutions.Add(dm);
                }
                modeNum++;
            }

            return uniqueResolutions;
        }

        /// <summary>
        /// Returns false with both outputs set to zero when the current mode cannot be read, which
        /// makes Main stop before showing any list.
        /// </summary>
        private static bool GetCurrentResolution(out int width, out int height)
        {
            DEVMODE d = new DEVMODE();
            d.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));

            if (User32.EnumDisplaySettings(null, ENUM_CURRENT_SETTINGS, ref d) != 0)
            {
                width = d.dmPelsWidth;
                height = d.dmPelsHeight;
                return true;
            }
            else
            {
                width = 0;
                height = 0;
                return false;
            }
        }

        /// <summary>
        /// Starting from the current mode keeps its colour depth, frequency and other fields, so
        /// only the two sizes differ from what is set now.
        /// </summary>
        private static bool ChangeResolution(int width, int height)
        {
            DEVMODE devMode = new DEVMODE();
            devMode.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));

            if (User32.EnumDisplaySettings(null, ENUM_CURRENT_SETTINGS, ref devMode) == 0)
                return false;

            devMode.dmPelsWidth = width;
            devMode.dmPelsHeight = height;

            // Only a test result of DISP_CHANGE_FAILED stops here; any other code goes on to the
            // real call, whose result must be DISP_CHANGE_SUCCESSFUL (zero) for the method to
            // return true.
            int result = User32.ChangeDisplaySettings(ref devMode, CDS_TEST);
            if (result == DISP_CHANGE_FAILED)
            {
                return false;
            }

            result = User32.ChangeDisplaySettings(ref devMode, CDS_UPDATEREGISTRY);
            return result == DISP_CHANGE_SUCCESSFUL;
        }
    }
}
