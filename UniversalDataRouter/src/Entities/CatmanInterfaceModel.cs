/*
 * Holds the catman host objects an add-in talks to. AddcatInterface creates it with the host's
 * application object and AddEasyInterfaces fills in the nine easy objects. Typed objects are kept
 * as given; plain objects are wrapped in the LateBinding*Model classes, which call the host by
 * member name, except Test, Panel, Graph and Comm, which stay plain because no member of them is
 * called. The add-in casts each property to the interface it needs.
 */
using catman_AP;
using catmanEASY;
using UniversalDataRouter.Entities.CatmanLateBinding;

namespace UniversalDataRouter.Entities
{
    public class CatmanInterfaceModel
    {
        #region Fields

        private readonly object _catInterface;

        #endregion

        #region Constructors

        public CatmanInterfaceModel(catInterface catInterface)
        {
            _catInterface = catInterface;
        }

        public CatmanInterfaceModel(object catInterface)
        {
            _catInterface = catInterface;
        }

        #endregion

        #region Properties

        public object Easy { get; private set; }

        public object InOut { get; private set; }

        public object Daq { get; private set; }

        public object Job { get; private set; }

        public object Test { get; private set; }

        public object Panel { get; private set; }

        public object Graph { get; private set; }

        public object Ribbon { get; private set; }

        public object Comm { get; private set; }

        #endregion

        #region Public methods

        public void SetEasyInterfaces(clsEasy easy, clsIO inOut, clsDAQ daq, clsJob job, clsTest test, clsPanel panel, clsGraph graph, clsRibbon ribbon, clsComm comm)
        {
            Easy = easy;
            InOut = inOut;
            Daq = daq;
            Job = job;
            Test = test;
            Panel = panel;
            Graph = graph;
            Ribbon = ribbon;
            Comm = comm;
        }

        public void SetEasyInterfaces(object easy, object inOut, object daq, object job, object test, object panel, object graph, object ribbon, object comm)
        {
            Easy = new LateBindingEasyModel(easy);
            InOut = new LateBindingInOutModel(inOut);
            Daq = new LateBindingDaqModel(daq);
            Job = new LateBindingJobModel(job);
            Test = test;
            Panel = panel;
            Graph = graph;
            Ribbon = new LateBindingRibbonModel(ribbon);
            Comm = comm;
        }

        #endregion
    }
}
