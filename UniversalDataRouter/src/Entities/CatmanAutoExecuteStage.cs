/*
 * Numbers the lifecycle stages catman passes to AutoExecute as an int. CatmanAddInBase casts that
 * int straight to this enum, so each value must match what the host sends and must not be
 * renumbered.
 */
namespace UniversalDataRouter.Entities
{
    public enum CatmanAutoExecuteStage
    {
        /// <summary>
        /// Values run without gaps from 0 to 41. Any int outside that range falls to the default
        /// branch in AutoExecute and is logged as an error.
        /// </summary>
        EXECMODE_BEFOREJOBSTART = 0,           // @ BEFORE Start.
        EXECMODE_AFTERJOBSTOP = 1,             // @ AFTER Stop for current job.
        EXECMODE_BEFOREDAQINIT = 2,            // @ BEFORE Daq.InitDaq.
        EXECMODE_AFTERDAQINIT = 3,             // @ AFTER Daq.InitDaq.
        EXECMODE_BEFOREDAQSTART = 4,           // @ BEFORE Daq.Start.
        EXECMODE_AFTERDAQSTOP = 5,             // @ AFTER Daq.Stop.
        EXECMODE_AFTERTESTLOAD = 6,            // @ AFTER test project has been loaded in Test Explorer.
        EXECMODE_AFTERPANELCHANGE = 7,         // @ AFTER setup change.
        EXECMODE_ONBUTTONCLICK = 8,            // @ AFTER F10 key is pressed.
        EXECMODE_ONFAILURE = 9,                // @ AFTER Daq internal failure messages occurred.
        EXECMODE_MANUAL_F9 = 10,               // @ Not used in CATMAN.
        EXECMODE_MANUAL_F8 = 11,               // @ Not used in CATMAN.
        EXECMODE_MANUAL_F7 = 12,               // @ Not used in CATMAN.
        EXECMODE_MANUAL_F6 = 13,               // @ Not used in CATMAN.
        EXECMODE_MANUAL_F5 = 14,               // @ Not used in CATMAN.
        EXECMODE_MANUAL_F4 = 15,               // @ Not used in CATMAN.
        EXECMODE_MANUAL_F3 = 16,               // @ Not used in CATMAN.
        EXECMODE_MANUAL_F2 = 17,               // @ Not used in CATMAN.
        EXECMODE_MANUAL_F1 = 18,               // @ Not used in CATMAN.
        EXECMODE_UPONLOAD = 19,                // @ Not used in CATMAN.
        /// <summary>
        /// This stage drives AfterReadBlock, where CatmanRpcAddIn writes the current flag values
        /// into their aux channels.
        /// </summary>
        EXECMODE_AFTERREADBLOCK = 20,          // @ AFTER Daq.ReadToBuffer.
        EXECMODE_AFTERHARDWARETRANSFER = 21,   // @ AFTER data from internal buffer have been transferred to Daq.ReadToBuffer.
        EXECMODE_AFTERDAQSTORE = 22,           // @ AFTER Daq.Store.
        EXECMODE_AFTERALLJOBREPS = 23,         // @ Not used in CATMAN.
        /// <summary>
        /// CatmanRpcAddIn uses this stage to end a job and allow flag channel definitions again,
        /// while stage 0 begins the job.
        /// </summary>
        EXECMODE_AFTERALLJOBS = 24,            // @ AFTER Daq.Stop if all jobs are terminated.
        EXECMODE_ONSHUTDOWN = 25,              // @ Not used in CATMAN.
        /// <summary>
        /// Stages 26 to 29 arrive with the project file name as a string parameter.
        /// </summary>
        EXECMODE_BEFOREPROJECTLOAD = 26,       // @ BEFORE new configuration or project will be loaded by Daq.OpenConfiguration.
        EXECMODE_AFTERPROJECTLOAD = 27,        // @ AFTER project or configuration has been loaded.
        EXECMODE_BEFOREPROJECTSAVE = 28,       // @ BEFORE project or configuration will be saved.
        EXECMODE_AFTERPROJECTSAVE = 29,        // @ AFTER project or configuration will be saved.
        /// <summary>
        /// Stages 30 and 31 arrive with a file handle that AutoExecute unboxes as a short.
        /// </summary>
        EXECMODE_BEFOREPROJECTSAVE_FILECLOSE = 30, // @ After save dialog box or control was opened in Daq.OpenDialogSave.
        EXECMODE_BEFOREPROJECTLOAD_FILECLOSE = 31, // @ After load dialog box or control was opened in Daq.OpenDialogLoad.
        EXECMODE_AFTERTRIGGERFIRED = 32,       // @ CATMAN trigger activ
        EXECMODE_ONSTART = 33,                 // @ Start of CATMANStandard.
        EXECMODE_BEFOREDAQSAVE = 34,           // @ Call before Daq.Save
        EXECMODE_AFTERDAQSAVE = 35,            // @ Call after Daq.Save
        EXECMODE_AFTERDAQREADTIMERPROC = 36,   // @ Call every Daq.ReadTimerProc
        EXECMODE_RT_TASK = 37,                 // @ @ Task for realtime calculations only
        EXECMODE_AFTERCURSORSYNC = 38,         // @ Call after visualization cursor sync
        EXECMODE_ONDAQERROR = 39,              // @ Call after async errors
        EXECMODE_ONEVENTFIRED = 40,            // @ Call after event block read started
        EXECMODE_AFTERNEWDAQPROJECT = 41,      // @ AFTER new DAQ project has been created
    }
}
