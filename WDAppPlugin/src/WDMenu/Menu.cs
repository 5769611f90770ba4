using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Input;
using System.Windows.Media;

namespace WDMenu.Functions
{
    /// <summary>
    /// An entry of the tray menu.
    /// </summary>
    public interface IMenuItem : INotifyPropertyChanged
    {
        bool IsVisible { get; set; }
    }

    /// <summary>
    /// An entry that can be chosen: its text, image, command and sub-entries.
    /// </summary>
    public interface IMenuOption : IMenuItem
    {
        string Text { get; set; }
        string Header { get; }
        ImageSource Image { get; }
        ICommand Command { get; set; }
        IEnumerable<IMenuItem> Children { get; }
    }

    /// <summary>
    /// An entry that shows a state (shown in its own style).
    /// </summary>
    public interface IMenuStatus : IMenuOption
    {
    }

    public interface IMenuSeparator : IMenuItem
    {
    }

    public class MenuSeparator : IMenuSeparator
    {
        private bool _isVisible = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsVisible
        {
            get { return _isVisible; }
            set { _isVisible = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsVisible")); }
        }
    }

    public class MenuOption : IMenuOption
    {
        private string _text;
        private bool _isVisible = true;
        private ICommand _command;

        public MenuOption(string text)
            : this(text, null, null)
        {
        }

        public MenuOption(string text, IEnumerable<IMenuItem> children, ImageSource image)
        {
            _text = text;
            Children = children;
            Image = image;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Text
        {
            get { return _text; }
            set { _text = value; Changed("Text"); Changed("Header"); }
        }

        /// <summary>
        /// What the menu shows: the text.
        /// </summary>
        public virtual string Header { get { return Text; } }

        public ImageSource Image { get; private set; }
        public IEnumerable<IMenuItem> Children { get; private set; }

        public bool IsVisible
        {
            get { return _isVisible; }
            set { _isVisible = value; Changed("IsVisible"); }
        }

        public ICommand Command
        {
            get { return _command; }
            set { _command = value; Changed("Command"); }
        }

        protected void Changed(string property)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(property));
        }
    }

    /// <summary>
    /// An option that shows its text through a format: string.Format(format, Text).
    /// </summary>
    public class MenuStringFormattedOption : MenuOption
    {
        private readonly string _format;

        public MenuStringFormattedOption(string text, string format, ImageSource image)
            : base(text, null, image)
        {
            _format = format;
        }

        public override string Header { get { return string.Format(_format, Text); } }
    }
}

namespace WDMenu.Factories
{
    using WDMenu.Functions;

    /// <summary>
    /// A plugin's part of the tray menu. MenuChanged is signalled when MenuItems should be read
    /// again; DoDefaultAction runs on a relaunch or on the plugin's command-line argument.
    /// </summary>
    public interface IWDMenu : IDisposable
    {
        string AppName { get; }
        string LaunchCommandArgument { get; }
        WaitHandle MenuChanged { get; }
        IEnumerable<IMenuItem> MenuItems { get; }
        void DoDefaultAction();
    }
}
