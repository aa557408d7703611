/*
 * Lets XAML name a command on an InputBinding through the attached CommandName property, and fills
 * in the command and its gesture from settings. Setting the property runs the changed handler,
 * which forwards the name to the single instance. That instance looks up the gesture text stored
 * for the name and picks the one MEF-exported ICommand whose metadata carries it. It assigns the
 * command and parses the text into a key or mouse gesture. The instance must exist before any
 * CommandName is set, because the handler goes through the static Instance.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Input;
using System.Collections.Generic;
using Common.Interfaces;
using System.Linq;

namespace Infrastructure
{
    [Export(typeof(IInputBindingManager)), PartCreationPolicy(CreationPolicy.Shared)]
    public class InputBindingManager : IInputBindingManager
    {
        #region CommandName Attached Property

        /// <summary>
        /// Registered with InputBinding as the owner type; its callback runs on each change of
        /// value, including the first assignment from XAML.
        /// </summary>
        public static readonly DependencyProperty CommandNameProperty =
            DependencyProperty.RegisterAttached("CommandName", typeof(string),
            typeof(InputBinding), new UIPropertyMetadata(null, CommandNamePropertyChanged));

        public string GetCommandName(DependencyObject obj)
        {
            return (string)obj.GetValue(CommandNameProperty);
        }

        public static void SetCommandName(DependencyObject obj, string value)
        {
            obj.SetValue(CommandNameProperty, value);
        }

        /// <summary>
        /// A name cleared to null makes the dictionary lookup in BindValue throw, unless no
        /// commands are exported.
        /// </summary>
        public static void CommandNamePropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            Instance.BindValue(o as InputBinding, e.NewValue as string);
        }
        #endregion

        #region Instance Properties
        private const string settingGroupName = "InputBindings";

        /// <summary>
        /// Each command is created on the first read of its Value, and recomposition may replace
        /// the set as new parts arrive.
        /// </summary>
        [ImportMany(AllowRecomposition = true)]
        public IEnumerable<Lazy<ICommand, IInputBindingMetadata>> Targets { get; set; }
        /// <summary>
        /// Maps a command name to its gesture text, such as "Save" to "Ctrl+S", and is filled from
        /// the settings group and from AddCommandMapping.
        /// </summary>
        protected Dictionary<string, string> CommandNamesToInputBindings;

        protected static InputBindingManager Instance;
        private ISettingsManager SettingsManager;
        #endregion

        [ImportingConstructor]
        public InputBindingManager(ISettingsManager settingsManager)
        {
            if (Instance != null)
                throw new InputBindingException("Only one instance of InputBindingManager may be instantiated");
            this.SettingsManager = settingsManager;
            InputBindingManager.Instance = this;
            Init();
        }

        public void AddCommandMapping(string commandName, string binding)
        {
            // Overwrites any earlier mapping; it affects only bindings whose CommandName is set
            // afterwards, because the text is read when the property changes.
            CommandNamesToInputBindings[commandName] = binding;
        }

        protected void BindValue(InputBinding inputBinding, string commandName)
        {
            // Names with no exported commands, or with no stored mapping, are left unbound without
            // an error.
            if (!this.Targets.Any())
                return;
            if (!CommandNamesToInputBindings.ContainsKey(commandName))
                return;
            string input = CommandNamesToInputBindings[commandName];
            //Get the command from the catalog
            var targets = Targets.Where(n => n.Metadata.CommandName == commandName);
            if (targets.Count() == 0)
                throw new InputBindingException("Unable to find command with name = " + commandName);
            if (targets.Count() > 1)
                throw new InputBindingException("Multiple commands exist with name = " + commandName);
            //Set the command
            inputBinding.Command = targets.Single().Value;
            //Turn the input string into an InputGesture
            if (inputBinding is KeyBinding)
            {
                //Parse it as a KeyGesture if it looks like one
                try
                {
                    // KeyGestureConverter reads text like "Ctrl+S"; since only
                    // NotSupportedException is caught here, any other exception from it propagates
                    // unwrapped.
                    inputBinding.Gesture = (KeyGesture)new KeyGestureConverter().ConvertFrom(input);
                }
                catch (NotSupportedException)
                {
                    //Parse it as a Key Else
                    try
                    {
                        KeyBinding kb = (inputBinding as KeyBinding);
                        // Text the converter rejects, such as a letter with no modifier, is
                        // retried as a Key name and set with no modifiers.
                        kb.Key = (Key)Enum.Parse(typeof(Key), input);
                    }
                    catch (Exception e)
                    {
                        throw new InputBindingException(input + " can't be converted into a KeyGesture", e);
                    }
                }
            }
            else if (inputBinding is MouseBinding)
            {
                //Parse it as a MouseGesture if it looks like one
                try
                {
                    // Any conversion failure is wrapped, and a binding that is neither a
                    // KeyBinding nor a MouseBinding gets only the command.
                    inputBinding.Gesture = (MouseGesture)new MouseGestureConverter().ConvertFrom(input);
                }
                catch (Exception e)
                {
                    throw new InputBindingException(input + " can't be converted into an MouseGesture", e);
                }
            }
        }

        protected void Init()
        {
            // A missing group leaves the map empty, and a repeated setting name keeps its last
            // value.
            CommandNamesToInputBindings = new Dictionary<string, string>();
            var group = SettingsManager.GetGroup(settingGroupName);
            if (group == null)
                return;
            foreach (var setting in group.GetSettings())
                AddCommandMapping(setting.Name, setting.Value);
        }

        #region Exceptions

        public class InputBindingException : Exception
        {
            public InputBindingException()
                : base()
            {
            }

            public InputBindingException(string msg) : base(msg)
            {
            }
            public InputBindingException(string message, Exception inner)
                : base(message, inner)
            { 
            }
        }
        #endregion

        #region Custom Metadata Attributes

        [MetadataAttribute]
        [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
        public class InputBindingAttribute : Attribute, IInputBindingMetadata
        {
            public string CommandName { get; set; }
            public string DefaultInputBinding { get; set; }
            public InputBindingAttribute(string commandName)
            {
                this.CommandName = commandName;
            }
        }

        public interface IInputBindingMetadata
        {
            string CommandName { get; }
            string DefaultInputBinding { get; }
        }
        #endregion
    }
}
