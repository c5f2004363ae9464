/*
 * Adapts the catman add-in COM contract to a set of overridable hooks. The host first passes its
 * objects through AddcatInterface and AddEasyInterfaces, then calls Run, and afterwards reports
 * each lifecycle event through AutoExecute. AddcatInterface creates the shared
 * CatmanInterfaceModel and AddEasyInterfaces fills it, so they must run in that order. Run needs
 * the Easy interface to find the user directory, and it reads the JSON settings file from there
 * and hands the text to the derived class's Initialize. AutoExecute maps the numeric stage to an
 * empty virtual method that derived classes override, while a Router lives from the constructor
 * until the finalizer.
 */
using System;
using System.IO;
using System.Reflection;
using catman_AP;
using catmanEASY;
using log4net;
using UniversalDataRouter.Entities;

namespace UniversalDataRouter.CatmanAddIns
{
    public abstract class CatmanAddInBase : IComCatmanAddIn
    {
        /// <summary>
        /// Subfolder of the catman user directory that holds the LED icon files; Run combines it
        /// into LedImagesDirectory.
        /// </summary>
        private const string LED_IMAGES_FOLDER = "LEDIMAGES";

        /// <summary>
        /// Initialized in the constructor and terminated only in the finalizer, so it stays in use
        /// for the whole life of the add-in object.
        /// </summary>
        private readonly Router _router;
        /// <summary>
        /// Stays null until AddcatInterface receives a non-null host object, and every later call
        /// that talks to catman dereferences it.
        /// </summary>
        protected CatmanInterfaceModel _catmanInterface;
        /// <summary>
        /// Logger keyed by the declaring type of the running method, which here is CatmanAddInBase;
        /// a derived constructor may replace it with a logger for its own type.
        /// </summary>
        protected ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        /// <summary>
        /// Becomes true only at the end of a successful Run.
        /// </summary>
        private bool _isInitialized;

        //----------------------------------------------------------------
        public object VersionString => $"UDR {UdrAddInName} {Assembly.GetExecutingAssembly().GetName().Version}";

        //----------------------------------------------------------------
        public object CanUnload => 0;

        //----------------------------------------------------------------
        protected string LedImagesDirectory { get; private set; }
        /// <summary>
        /// Derived classes supply the caption for error message boxes, the settings subfolder and
        /// file name relative to the user directory, and the short name built into VersionString.
        /// </summary>
        protected abstract string AddInName { get; }
        protected abstract string SettingsDirectory { get; }
        protected abstract string SettingsFile { get; }
        protected abstract string UdrAddInName { get; }
        /// <summary>
        /// Receives the raw text of the settings file; returning false makes Run show an error and
        /// leave the add-in uninitialized.
        /// </summary>
        protected abstract bool Initialize(string jsonSettings);

        protected CatmanAddInBase()
        {
            _router = new Router();
            _router.Initialize(); // enables [de]serializing instances of the plugin infos
        }

        /// <summary>
        /// This is a finalizer, so Terminate runs only when the garbage collector collects the
        /// add-in, at no fixed point in the host's lifecycle.
        /// </summary>
        ~CatmanAddInBase()
        {
            _router.Terminate(); // disables [de]serializing instances of the plugin infos
        }

        //----------------------------------------------------------------
        public void AddcatInterface(ref object obj)
        {
            _log.Info("AddcatInterface called");

            // Early binding is used when the object implements the typed catInterface, and any
            // other non-null object is wrapped for late binding. A null object leaves
            // _catmanInterface unset and is only logged.
            if (obj is catInterface ccatInterface)
            {
                _log.Info("Initializing CatmanAP interface (early binding).");
                _catmanInterface = new CatmanInterfaceModel(ccatInterface);
                _log.Info("CatmanAP interface initialized (early binding).");
            }
            else if (obj != null)
            {
                _log.Info("Initializing CatmanAP interface (late binding).");
                _catmanInterface = new CatmanInterfaceModel(obj);
                _log.Info("CatmanAP interface initialized (late binding).");
            }
            else
            {
                _log.Error("Can not initialize CatmanAP interface.");
            }
        }

        //----------------------------------------------------------------
        public void AddEasyInterfaces(ref object o1, ref object o2, ref object o3, ref object o4, ref object o5, ref object o6, ref object o7, ref object o8, ref object o9)
        {
            _log.Info("AddEasyInterfaces called");

            // Early binding needs all nine objects to match their typed interfaces. If any one
            // does not, but none is null, all nine take the late-binding overload. The parameter
            // order fixes the roles: o1 Easy, o2 IO, o3 DAQ, o4 Job, o5 Test, o6 Panel, o7 Graph,
            // o8 Ribbon, o9 Comm.
            if (o1 is clsEasy easy && o2 is clsIO inOut && o3 is clsDAQ daq && o4 is clsJob job &&
                o5 is clsTest test && o6 is clsPanel panel && o7 is clsGraph graph && o8 is clsRibbon ribbon && o9 is clsComm comm)
            {
                _log.Info("Initializing CatmanEasy interfaces (early binding).");
                // AddcatInterface must already have created _catmanInterface, because this call
                // goes through it.
                _catmanInterface.SetEasyInterfaces(easy, inOut, daq, job, test, panel, graph, ribbon, comm);
                _log.Info("CatmanEasy interfaces initialized (early binding).");
            }
            else if (o1 != null && o2 != null && o3 != null && o4 != null && o5 != null && o6 != null && o7 != null && o8 != null && o9 != null)
            {
                _log.Info("Initializing CatmanEasy interfaces (late binding).");
                _catmanInterface.SetEasyInterfaces(o1, o2, o3, o4, o5, o6, o7, o8, o9);
                _log.Info("CatmanEasy interfaces initialized (late binding).");
            }
            else
            {
                // Reached when any of the nine objects is null; SetEasyInterfaces is then not
                // called at all.
                _log.Error("Can not initialize CatmanEasy interfaces.");
            }
        }

        //----------------------------------------------------------------
        // called by catman with a specific stage
        public void AutoExecute(int execStage, object param = null)
        {
            _log.Debug($"Auto execute stage: {execStage}");
            // The cast accepts any int. Values without a named member, for example 42, fall to the
            // default branch and are logged as errors.
            switch ((CatmanAutoExecuteStage)execStage)
            {
                case CatmanAutoExecuteStage.EXECMODE_BEFOREJOBSTART: BeforeJobStart(); break;
                case CatmanAutoExecuteStage.EXECMODE_AFTERJOBSTOP: AfterJobStop(); break;
                case CatmanAutoExecuteStage.EXECMODE_BEFOREDAQINIT: BeforeDaqInit(); break;
                case CatmanAutoExecuteStage.EXECMODE_AFTERDAQINIT: AfterDaqInit(); break;
                case CatmanAutoExecuteStage.EXECMODE_BEFOREDAQSTART: BeforeDaqStart(); break;
                case CatmanAutoExecuteStage.EXECMODE_AFTERDAQSTOP: AfterDaqStop(); break;
                case CatmanAutoExecuteStage.EXECMODE_AFTERREADBLOCK: AfterReadBlock(); break;
                case CatmanAutoExecuteStage.EXECMODE_AFTERHARDWARETRANSFER: AfterHardwareTransfer(); break;
                case CatmanAutoExecuteStage.EXECMODE_AFTERDAQSTORE: AfterDaqStore(); break;
                case CatmanAutoExecuteStage.EXECMODE_AFTERALLJOBS: AfterAllJobs(); break;
                // The project load and save stages expect the project file name in param; a param
                // that is not a string reaches the hook as null.
                case CatmanAutoExecuteStage.EXECMODE_BEFOREPROJECTLOAD: BeforeProjectLoad(param as string); break;
                case CatmanAutoExecuteStage.EXECMODE_AFTERPROJECTLOAD: AfterProjectLoad(param as string); break;
                case CatmanAutoExecuteStage.EXECMODE_BEFOREPROJECTSAVE: BeforeProjectSave(param as string); break;
                case CatmanAutoExecuteStage.EXECMODE_AFTERPROJECTSAVE: AfterProjectSave(param as string); break;
                // These two stages expect a file handle boxed as a short, because the cast unboxes
                // it; a null param skips the hook entirely.
                case CatmanAutoExecuteStage.EXECMODE_BEFOREPROJECTSAVE_FILECLOSE: if (param != null) BeforeProjectSaveFileClose((short)param); break;
                case CatmanAutoExecuteStage.EXECMODE_BEFOREPROJECTLOAD_FILECLOSE: if (param != null) BeforeProjectLoadFileClose((short)param); break;
                case CatmanAutoExecuteStage.EXECMODE_ONSTART: OnStart(); break;
                case CatmanAutoExecuteStage.EXECMODE_BEFOREDAQSAVE: BeforeDaqSave(); break;
                case CatmanAutoExecuteStage.EXECMODE_AFTERDAQSAVE: AfterDaqSave(); break;
                case CatmanAutoExecuteStage.EXECMODE_AFTERDAQREADTIMERPROC: AfterDaqReadTimerProc(); break;
                case CatmanAutoExecuteStage.EXECMODE_RT_TASK: RtTask(); break;
                case CatmanAutoExecuteStage.EXECMODE_AFTERNEWDAQPROJECT: AfterNewDaqProject(); break;

                // Stages that are known but have no hook are ignored here, so they never reach the
                // error log in the default branch.
                case CatmanAutoExecuteStage.EXECMODE_AFTERTESTLOAD: break;
                case CatmanAutoExecuteStage.EXECMODE_AFTERPANELCHANGE: break;
                case CatmanAutoExecuteStage.EXECMODE_ONBUTTONCLICK: break;
                case CatmanAutoExecuteStage.EXECMODE_ONFAILURE: break;
                case CatmanAutoExecuteStage.EXECMODE_MANUAL_F9: break;
                case CatmanAutoExecuteStage.EXECMODE_MANUAL_F8: break;
                case CatmanAutoExecuteStage.EXECMODE_MANUAL_F7: break;
                case CatmanAutoExecuteStage.EXECMODE_MANUAL_F6: break;
                case CatmanAutoExecuteStage.EXECMODE_MANUAL_F5: break;
                case CatmanAutoExecuteStage.EXECMODE_MANUAL_F4: break;
                case CatmanAutoExecuteStage.EXECMODE_MANUAL_F3: break;
                case CatmanAutoExecuteStage.EXECMODE_MANUAL_F2: break;
                case CatmanAutoExecuteStage.EXECMODE_MANUAL_F1: break;
                case CatmanAutoExecuteStage.EXECMODE_UPONLOAD: break;
                case CatmanAutoExecuteStage.EXECMODE_AFTERALLJOBREPS: break;
                case CatmanAutoExecuteStage.EXECMODE_ONSHUTDOWN: break;
                case CatmanAutoExecuteStage.EXECMODE_AFTERTRIGGERFIRED: break;
                case CatmanAutoExecuteStage.EXECMODE_AFTERCURSORSYNC: break;
                case CatmanAutoExecuteStage.EXECMODE_ONDAQERROR: break;
                case CatmanAutoExecuteStage.EXECMODE_ONEVENTFIRED: break;

                default: _log.Error($"Unknown auto execute stage: {execStage}"); break;
            }
        }

        //----------------------------------------------------------------
        public void Run()
        {
            _log.Info("Running");
            // The cast to _clsEasy requires AddEasyInterfaces to have stored the Easy object. The
            // user directory anchors both the LED images and the settings file.
            var userDir = ((_clsEasy)_catmanInterface.Easy).GetUserDir();
            // Set before Initialize runs, because CatmanRpcAddIn's Initialize loads its ribbon
            // icons from this directory.
            LedImagesDirectory = Path.Combine(userDir, LED_IMAGES_FOLDER);
            // For the RPC add-in this resolves to <user dir>\RPC\CatmanRpcDefaultSettings.json.
            var settingsPath = Path.Combine(userDir, SettingsDirectory, SettingsFile);
            // A missing file is logged and shown in a modal message box, and Initialize is never
            // called.
            if (!File.Exists(settingsPath))
            {
                var message = $"Add-in settings file \"{settingsPath}\" not found";
                _log.Error(message);
                ((_clsEasy)_catmanInterface.Easy).MessageBox(message, AddInName, eMsgTypes.MSGICON_ERROR, eButtonTypes.BUTTON_OK, 1, 0);
                return;
            }
            // The whole file is read as text and parsed by the derived class; exceptions from
            // reading propagate to the caller of Run.
            var jsonSettings = File.ReadAllText(settingsPath);
            var initialized = Initialize(jsonSettings);
            // On failure _isInitialized stays false and the user sees the same kind of message box
            // as for a missing file.
            if (!initialized)
            {
                var message = "Add-in initialization failed";
                _log.Error(message);
                ((_clsEasy)_catmanInterface.Easy).MessageBox(message, AddInName, eMsgTypes.MSGICON_ERROR, eButtonTypes.BUTTON_OK, 1, 0);
                return;
            }
            _isInitialized = true;
            _log.Info("Initialized");
        }

        //----------------------------------------------------------------
        // catman startup is completed & external TCP server already started
        protected virtual void OnStart()
        {
        }

        //----------------------------------------------------------------
        protected virtual void BeforeProjectLoad(string projectFilename)
        {
        }

        //----------------------------------------------------------------
        protected virtual void BeforeProjectLoadFileClose(short fileHandle)
        {
        }

        //----------------------------------------------------------------
        protected virtual void BeforeDaqInit()
        {
        }

        //----------------------------------------------------------------
        protected virtual void AfterDaqInit()
        {
        }

        //----------------------------------------------------------------
        // project or configuration has been loaded
        protected virtual void AfterProjectLoad(string projectFilename)
        {
        }

        //----------------------------------------------------------------
        // new project has been created, same as in other "After" functions
        protected virtual void AfterNewDaqProject()
        {
        }

        //----------------------------------------------------------------
        // minuteui Start button clicked or AutoStart, called one time before measurement or actions are started
        protected virtual void BeforeJobStart()
        {
        }

        //----------------------------------------------------------------
        protected virtual void BeforeProjectSave(string projectFilename)
        {
        }

        //----------------------------------------------------------------
        // choose file to save project or configuration has been opened
        protected virtual void BeforeProjectSaveFileClose(short fileHandle)
        {
        }

        //----------------------------------------------------------------
        protected virtual void AfterProjectSave(string projectFilename)
        {
        }

        //----------------------------------------------------------------
        // gets called before Daq.Start()
        protected virtual void BeforeDaqStart()
        {
        }

        //----------------------------------------------------------------
        // Called after data from catman hardware were transferred to catman software memory buffer
        // after catman read a defined amount of data.
        protected virtual void AfterHardwareTransfer()
        {
        }

        //----------------------------------------------------------------
        // Called after dataset reading is completed, its block oriented
        protected virtual void AfterReadBlock()
        {
        }

        //----------------------------------------------------------------
        // called, when channel values were stored by catman in different channel storage unit formats
        protected virtual void AfterDaqStore()
        {
        }

        //----------------------------------------------------------------
        protected virtual void AfterDaqReadTimerProc()
        {
        }

        //----------------------------------------------------------------
        protected virtual void RtTask()
        {
        }

        //----------------------------------------------------------------
        protected virtual void AfterDaqStop()
        {
        }

        //----------------------------------------------------------------
        protected virtual void BeforeDaqSave()
        {
        }

        //----------------------------------------------------------------
        protected virtual void AfterDaqSave()
        {
        }

        //----------------------------------------------------------------
        protected virtual void AfterJobStop()
        {
        }

        //----------------------------------------------------------------
        protected virtual void AfterAllJobs()
        {
        }

    }
}
