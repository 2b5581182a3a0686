using Newtonsoft.Json;
using Ralrorex.HAL;
using System;
using System.Collections.Generic;

namespace Ralrorex.Core
{
    /// <summary>
    /// The group.
    /// </summary>
    public class Group : IDisposable
    {
        private string name;
        private string description;
        private PowerState power;
        private int value;
        private int auto;
        private int hysteresisMin;
        private int hysteresisMax;
        private int scadaAddress;
        private int luxCountLoaded = 0;
        private int actualAutoValue;
        private int luxMin;
        private int luxMax;

        /// <summary>
        /// Indicates if group contains DALI.
        /// </summary>
        public bool ContainsDali
        {
            get
            {
                // Any one DALI bridge of either type makes the whole group count as DALI.
                // PerformAutoRegulation then dims in steps instead of switching power, and
                // GetRegulatedValue returns Value instead of 100.
                return Nodes.FindIndex(n => n.Type == NodeType.Microrisc_DaliBridge || n.Type == NodeType.Ralrorex_DaliBridge) >= 0;
            }
        }

        /// <summary>
        /// Name of group instance.
        /// When the Name is changed NameChanged event is raised.
        /// </summary>
        public string Name { get => name; 
            set
            {
                if(name != value)
                {
                    name = value;
                    NameChanged?.Invoke(this);
                }
            } 
        }

        /// <summary>
        /// Description text of group instance.
        /// When the description is changed DescriptionChanged event is raised.
        /// </summary>
        public string Description { get => description; 
            set
            {
                if(description != value)
                {
                    description = value;
                    DescriptionChanged?.Invoke(this);
                }
            }     
        }

        /// <summary>
        /// Power switch state of the device.
        /// When the status is changed PowerChanged event is raised.
        /// </summary>
        public PowerState Power { get => power; 
            set
            {
                if(power != value)
                {
                    power = value;
                    PowerChanged?.Invoke(this);
                }
            }      
        }

        /// <summary>
        /// Value of group instance.
        /// When the value is changed ValueChanged event is raised.
        /// </summary>
        public int Value { get => value;
            set
            {
                if(this.value != value)
                {
                    this.value = value;
                    ValueChanged?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Indicates if auto regulation is active or not. 0 = inactive, 1 = constant lux, 2 = constant energy.
        /// </summary>
        public int Auto { get => auto;
            set
            {
                if(auto != value)
                {
                    auto = value;
                    // Every member node raises PowerLoaded before AutoChanged fires. This happens
                    // only when the mode really changes; assigning the current mode raises
                    // nothing.
                    foreach (var node in Nodes)
                    {
                        node.RaisePowerLoaded();
                    }
                    AutoChanged?.Invoke(this);
                }

            }
        }

        /// <summary>
        /// Indicates lower lux bound of hysteresis during constant lux mode.
        /// When the hysteresis value is changed HysteresisBoundsChanged event is raised.
        /// </summary>
        public int HysteresisMin { get => hysteresisMin;
            set
            {
                if(hysteresisMin != value)
                {
                    hysteresisMin = value;
                    HysteresisBoundsChanged?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Indicates upper lux bound of hysteresis during constant lux mode.
        /// When the hysteresis value is changed HysteresisBoundsChanged event is raised.
        /// </summary>
        public int HysteresisMax { get => hysteresisMax;
            set
            {
                if(hysteresisMax != value)
                {
                    hysteresisMax = value;
                    HysteresisBoundsChanged?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// The second id used in communication with SCADA.
        /// </summary>
        public int ScadaAddress { get => scadaAddress;
            set
            {
                if(scadaAddress != value)
                {
                    scadaAddress = value;
                    ScadaAddressChanged?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Actual lux value measured during constant lux mode.
        /// </summary>
        public int ActualAutoValue
        {
            get 
            {                
                int result = 0;

                // Only connected luxmeters count, and Node.Value returns the calibrated lux for
                // them. With no luxmeter connected the result is 0.
                List<Node> lux = Nodes.FindAll(n => n.Type == NodeType.Ralrorex_Luxmeter && n.Connected);
                foreach (var node in lux)
                {
                    result += node.Value;
                }
                if (lux.Count > 0)
                    return Convert.ToInt32(result / lux.Count);

                return 0;
            }
        }

        /// <summary>
        /// Indicates if automatic regulation should be blocked.
        /// </summary>
        public bool BlockRegulation { get; set; }

        /// <summary>
        /// The group id used in database.
        /// It is also used in communication between RALROREX system parts as identifier of group.
        /// </summary>
        public int Id { get; set; }

        public List<Node> Nodes { get; set; }

        /// <summary>
        /// Raised when the name is changed.
        /// </summary>
        public event Action<Group> NameChanged;
        /// <summary>
        /// Raised when the description is changed.
        /// </summary>
        public event Action<Group> DescriptionChanged;
        /// <summary>
        /// Raised when the power is changed.
        /// </summary>
        public event Action<Group> PowerChanged;
        /// <summary>
        /// Raised when the value is changed.
        /// </summary>
        public event Action<Group> ValueChanged;
        /// <summary>
        /// Raised when the list of nodes is changed.
        /// </summary>
        public event Action<Group> NodesChanged;
        /// <summary>
        /// Raised when the auto mode is changed.
        /// </summary>
        public event Action<Group> AutoChanged;
        /// <summary>
        /// Raised when the actual lux value is changed.
        /// </summary>
        public event Action<Group> ActualAutoValueChanged;
        /// <summary>
        /// Raised when lower or upper hysteresis bound is changed.
        /// </summary>
        public event Action<Group> HysteresisBoundsChanged;
        /// <summary>
        /// Raised when the second id is changed.
        /// </summary>
        public event Action<Group> ScadaAddressChanged;
        /// <summary>
        /// Raised when node from group is corrected according to group status.
        /// </summary>
        public Action<Node> NodeCorrected;
        /// <summary>
        /// Raised when infromation about performed changes are sent to client of RALROREX system.
        /// </summary>
        public event Action<Group> RegulationPerformedChanges;


        /// <summary>
        /// Initializes a new instance of <see cref="Group"/> class.
        /// </summary>
        /// <param name="name">Name of group.</param>
        /// <param name="description">Description text of group.</param>
        /// <param name="power">Power state of the group.</param>
        /// <param name="value">Value of group.</param>
        public Group(string name, string description, PowerState power, int value)
        {
            this.name = name;
            this.description = description;
            this.power = power;
            this.value = value;
            // A group built without a SCADA address starts at -1 rather than 0.
            this.scadaAddress = -1;

            Nodes = new List<Node>();

        }

        /// <summary>
        /// Initializes a new instance of <see cref="Group"/> class.
        /// </summary>
        /// <param name="id">Group id</param>
        /// <param name="name">Name of group.</param>
        /// <param name="description">Description text of group.</param>
        /// <param name="power">Power state of the group.</param>
        /// <param name="value">Value of group.</param>
        /// <param name="auto">Auto mode of group.</param>
        /// <param name="hysteresisMin">Lower lux bound of hysteresis.</param>
        /// <param name="hysteresisMax">Upper lux bound of hysteresis.</param>
        public Group(int id, string name, string description, PowerState power, int value, int auto, int scadaAddress, int hysteresisMin, int hysteresisMax)
        {
            this.Id = id;
            this.name = name;
            this.description = description;
            this.power = power;
            this.value = value;
            this.auto = auto;
            this.scadaAddress = scadaAddress;
            this.hysteresisMin = hysteresisMin;
            this.hysteresisMax = hysteresisMax;

            Nodes = new List<Node>();
        }

        /// <summary>
        /// Loads nodes from database.
        /// It is called when RALROREX objects is loaded from database.
        /// </summary>
        /// <param name="nodes">Nodes returned from database.</param>
        public void LoadNodes(List<Node> nodes)
        {
            // The caller's list object itself becomes Nodes. Later AddNode and RemoveNode calls
            // change that same list.
            Nodes = nodes;
            foreach (var node in Nodes)
            {
                if (node.Type == NodeType.Ralrorex_Luxmeter)
                {
                    node.ValueLoaded += Luxmeter_ValueLoaded;
                    node.CalibrationChanged += Luxmeter_CalibrationChanged;
                }
            }
            // The lux bounds are recomputed after Nodes is replaced, so they average the luxmeters
            // of the new list.
            luxMin = GetLuxMin();
            luxMax = GetLuxMax();
        }

        /// <summary>
        /// Added device node to group.
        /// </summary>
        /// <param name="node">Added device node.</param>
        public void AddNode(Node node)
        {
            // Only luxmeters get handlers and trigger a recompute of the bounds, because only they
            // feed GetLuxMin and GetLuxMax.
            Nodes.Add(node);
            if (node.Type == NodeType.Ralrorex_Luxmeter)
            {
                node.ValueLoaded += Luxmeter_ValueLoaded;
                node.CalibrationChanged += Luxmeter_CalibrationChanged;
                luxMin = GetLuxMin();
                luxMax = GetLuxMax();
            }
            NodesChanged?.Invoke(this);
        }

        /// <summary>
        /// Removes node from group.
        /// </summary>
        /// <param name="node">Device node to be removed from group.</param>
        public void RemoveNode(Node node)
        {
            // The match is by Id, so another instance with the same Id removes the stored entry.
            // An unknown Id changes nothing and raises no event.
            int index = Nodes.FindIndex(n => n.Id == node.Id);
            if (index >= 0)
            {
                node = Nodes[index];
                Nodes.RemoveAt(index);
                if (node.Type == NodeType.Ralrorex_Luxmeter)
                {
                    node.ValueLoaded -= Luxmeter_ValueLoaded;
                    node.CalibrationChanged -= Luxmeter_CalibrationChanged;
                    luxMin = GetLuxMin();
                    luxMax = GetLuxMax();
                }
                NodesChanged?.Invoke(this);
            }
            
        }

        /// <summary>
        /// Indicates if luxmeter is present in group.
        /// </summary>
        public bool HasLuxmeters()
        {
            return Nodes.FindIndex(n => n.Type == NodeType.Ralrorex_Luxmeter) >= 0;
        }

        /// <summary>
        /// This counts ValueLoaded events, not distinct nodes. Evaluation runs once the count
        /// equals the number of luxmeters in the group, connected or not, and the counter then
        /// resets. With 3 luxmeters, the third load triggers it; a meter that reports twice counts
        /// twice.
        /// </summary>
        private void Luxmeter_ValueLoaded(Node node)
        {
            if(HasLuxmeters())
            {
                luxCountLoaded++;
                int count = Nodes.FindAll(n => n.Type == NodeType.Ralrorex_Luxmeter).Count;
                if (luxCountLoaded == count)
                {
                    luxCountLoaded = 0;

                    // ActualAutoValueChanged fires only when the average differs from the cached
                    // one.
                    if (actualAutoValue != ActualAutoValue)
                    {
                        actualAutoValue = ActualAutoValue;
                        ActualAutoValueChanged?.Invoke(this);
                    }

                    // Regulation needs a nonzero Auto and at least one connected luxmeter. With
                    // none connected, ActualAutoValue is 0, which would read as below
                    // HysteresisMin.
                    if (Auto > 0)
                    {
                        bool anyConnected = false;

                        // This list is already filtered by Connected, so anyConnected is true
                        // exactly when the list is non-empty.
                        List<Node> luxmeters = Nodes.FindAll(n => n.Type == NodeType.Ralrorex_Luxmeter && n.Connected);
                        foreach (var luxmeter in luxmeters)
                        {
                            if(luxmeter.Connected)
                            {
                                anyConnected = true;
                                break;
                            }
                        }

                        if(anyConnected)
                            PerformAutoRegulation();
                        
                    }
                }
            }

        }

        private void Luxmeter_CalibrationChanged(Node node)
        {
            luxMin = GetLuxMin();
            luxMax = GetLuxMax();
        }

        /// <summary>
        /// Performs actions if automatic regulation mode for group is active.
        /// </summary>
        public void PerformAutoRegulation()
        {
            // Each call makes at most one step. For a DALI group above HysteresisMax, Value drops
            // by 10 down to a floor of 10, and at 10 the power goes OFF; for example 35 goes to
            // 25, 15, 10, then OFF. Below HysteresisMin, an OFF group turns ON at 10; otherwise
            // Value rises by 10, capped at 100. Relay groups only toggle Power. Between the bounds
            // nothing changes here.
            bool regulationPerformed = false;

            if (!BlockRegulation)
            {
                //Actions for Constant Lux mode
                if (ContainsDali)
                {
                    //Prevyshen Max lux v dali groupe  
                    if (ActualAutoValue > HysteresisMax)
                    {
                        if(Value == 10)
                        {
                            Power = PowerState.OFF;
                            RegulationPerformedChanges?.Invoke(this);
                            regulationPerformed = true;
                        }
                        else
                        {
                            // The floor keeps 15 going to 10, not to 5, so the next step above max
                            // switches the group off.
                            Value = Math.Max(10, Value - 10);
                            RegulationPerformedChanges?.Invoke(this);
                            regulationPerformed = true;
                        }                       
                    }
                    //Pod minem lux v dali groupe
                    else if (ActualAutoValue < HysteresisMin)
                    {
                        if (Power == PowerState.OFF)
                        {
                            // Value is set before Power, so PowerChanged listeners already see 10.
                            Value = 10;
                            Power = PowerState.ON;
                            RegulationPerformedChanges?.Invoke(this);
                            regulationPerformed = true;
                        }
                        else
                        {
                            // The cap gives 95 + 10 = 100.
                            Value = Math.Min(100, Value + 10);
                            RegulationPerformedChanges?.Invoke(this);
                            regulationPerformed = true;
                        }
                    }
                }
                else
                {
                    //Prevyshen Max lux v relay groupe
                    if (ActualAutoValue > HysteresisMax)
                    {
                        // Relay groups have no dimming level. Power is switched only when it
                        // differs, so a steady excess raises RegulationPerformedChanges once.
                        if(Power == PowerState.ON)
                        {
                            Power = PowerState.OFF;
                            RegulationPerformedChanges?.Invoke(this);
                            regulationPerformed = true;
                        }
                    }
                    //Pod minem lux v relay groupe
                    else if (ActualAutoValue < HysteresisMin)
                    {
                        if (Power == PowerState.OFF)
                        {
                            Power = PowerState.ON;
                            RegulationPerformedChanges?.Invoke(this);
                            regulationPerformed = true;
                        }
                    }
                }
            }
            //Group actions in other modes or when no regulation performed
            if (!regulationPerformed && !BlockRegulation)
                CheckGroupNodes();
        }

        /// <summary>
        /// This pushes the group's value and power onto every non-luxmeter node. NodeCorrected
        /// fires once per node, even when both properties differed.
        /// </summary>
        private void CheckGroupNodes()
        {
            bool issueFound;
            var nodes = Nodes.FindAll(n => n.Type != NodeType.Ralrorex_Luxmeter);
            foreach (var node in nodes)
            {
                issueFound = false;
                if (node.Value != value)
                {
                    // On DALI bridges the Node.Value setter turns values of 0 or less into 10.
                    node.Value = value;
                    issueFound = true;
                }

                if(node.Power != power)
                {
                    node.Power = power;
                    issueFound = true;
                }

                if(issueFound)
                    NodeCorrected?.Invoke(node);
            }          
        }

        /// <summary>
        /// Sets automatic setting of group's hysteresis upper lux bound based on group's lux bounds.
        /// </summary>
        public void SetAutoHysteresisMax()
        {
            if(HasLuxmeters())
            {
                // The formula is HysteresisMax = HysteresisMin + 0.12 × (luxMax − luxMin) + 20.
                // For example, min 300 with bounds 0 to 1000 gives 300 + 120 + 20 = 440. Without
                // luxmeters, HysteresisMax is left unchanged.
                var diff = luxMax - luxMin;
                var p = 0.1 * diff;
                var result = Convert.ToInt32(HysteresisMin + (p * 1.2) + 20);
                HysteresisMax = result;
            } 
        }

        /// <summary>
        /// Gets the automatic setting of group's hysteresis upper lux bound based on group's lux bounds and given hysteresis minimum bound (without setting empty group's value directly).
        /// </summary>
        /// <param name="min">Given hysteresis minimum bound.</param>
        public int GetAutoHysteresisMax(int min)
        {
            // This uses the same formula as SetAutoHysteresisMax but only returns the result. It
            // returns 0 when the group has no luxmeter.
            int result = 0;

            if (HasLuxmeters())
            {
                var diff = luxMax - luxMin;
                var p = 0.1 * diff;
                result = Convert.ToInt32(min + (p * 1.2) + 20);
            }

            return result;
        }

        /// <summary>
        /// Every luxmeter counts, connected or not. An uncalibrated meter keeps -1 and lowers the
        /// average; C# integer division truncates toward zero, so 0 and -1 give -1 / 2 = 0.
        /// </summary>
        private int GetLuxMin()
        {
            int result = 0;

            List<Node> lux = Nodes.FindAll(n => n.Type == NodeType.Ralrorex_Luxmeter);
            foreach (var node in lux)
            {
                result += node.CalibratedMin;
            }
            if (lux.Count > 0)
                return Convert.ToInt32(result / lux.Count);

            return 0;
        }

        private int GetLuxMax()
        {
            int result = 0;

            List<Node> lux = Nodes.FindAll(n => n.Type == NodeType.Ralrorex_Luxmeter);
            foreach (var node in lux)
            {
                result += node.CalibratedMax;
            }
            if (lux.Count > 0)
                return Convert.ToInt32(result / lux.Count);

            return 0;
        }

        /// <summary>
        /// Computes the regulated value based on group state, which contains dali and actual power state.
        /// </summary>
        public int GetRegulatedValue()
        {
            // OFF always gives 0. A DALI group that is ON gives its dimming Value, and a relay
            // group that is ON gives full 100.
            if (Power == PowerState.OFF)
            {
                return 0;
            }

            if (ContainsDali)
            {
                return Value;
            }

            return 100;
        }

        /// <summary>
        /// This compares references, unlike RemoveNode, which matches by Id. Another instance with
        /// the same Id returns false here.
        /// </summary>
        public bool Contains(Node node)
        {
            foreach (var n in Nodes)
            {
                if (n == node)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// This is an explicit implementation, so it runs only through an IDisposable reference or
        /// a using statement. It only detaches the luxmeter handlers.
        /// </summary>
        void IDisposable.Dispose()
        {
            foreach (var node in Nodes)
            {
                if (node.Type == NodeType.Ralrorex_Luxmeter)
                {
                    node.ValueLoaded -= Luxmeter_ValueLoaded;
                    node.CalibrationChanged -= Luxmeter_CalibrationChanged;
                }
            }
        }
    }
}
