/*
 * Progress state for a bound progress display: a value kept between Minimum and Maximum, a running
 * flag exposed as two opposite properties, and a status text. Each setter raises change events
 * only when the stored value changes, and dependent properties such as ItemValue and ItemCount are
 * notified with the property they derive from. Increment starts over from Minimum at Maximum, and
 * Stop resets the value and clears the status.
 */
using System;
using System.Linq;
using Tekla.Technology.Licenses.LicenseBorrowTool.ViewModel;

namespace Tekla.Technology.Licenses.LicenseBorrowTool.ViewModel
{
    public class ProgressViewModel : ViewModelBase
    {
        private double _value;
        private bool _isInProgress;
        private int _minimum;
        private string _status;
        private int _maximum = 100;

        public ResourceStrings UIStrings
        {
            get { return ResourceStrings.CurrentUIStrings; }
        }

        public bool IsInProgress
        {
            get
            {
                return _isInProgress;
            }
            set
            {
                if (_isInProgress != value)
                {
                    _isInProgress = value;
                    base.OnPropertyChanged("IsInProgress");
                    base.OnPropertyChanged("IsNotInProgress");
                }
            }
        }

        /// <summary>
        /// Writes the same field as IsInProgress, inverted; setting it to true while running stops
        /// progress, and both names are notified.
        /// </summary>
        public bool IsNotInProgress
        { 
            get
            {
                return !_isInProgress;
            }
            set
            {
                if (_isInProgress == value)
                {
                    _isInProgress = !value;
                    base.OnPropertyChanged("IsInProgress");
                    base.OnPropertyChanged("IsNotInProgress");
                }
            }
        }

        public string Status
        {
            get
            {
                return _status;
            }
            set
            {
                // Compares with Equals, so an equal new string raises no change event, while a
                // first value after null always does.
                if (_status == null || !_status.Equals(value))
                {
                    _status = value;
                    base.OnPropertyChanged("Status");
                }
            }
        }

        /// <summary>
        /// One less than Value once Value is positive, and zero at zero, truncating any fraction.
        /// For example, Value 3.0 gives 2, matching the single start step that
        /// LicenseOperationViewModel counts before its per-license steps.
        /// </summary>
        public int ItemValue
        {
            get
            {
                return Value > 0 ? (int)Value - 1 : (int)Value;
            }
        }

        public int ItemCount
        {
            get
            {
                // With the default Maximum of 100, this gives 99.
                return Maximum - 1;
            }
        }

        public int Maximum 
        {
            get 
            { 
                return _maximum;
            }
            set
            {
                if (_maximum != value)
                {
                    _maximum = value;
                    base.OnPropertyChanged("Maximum");
                    base.OnPropertyChanged("ItemCount");
                }
            }
        }

        public int Minimum
        {
            get
            {
                return _minimum;
            }
            set
            {
                if (_minimum != value)
                {
                    _minimum = value;
                    base.OnPropertyChanged("Minimum");
                }
            }
        }

        public double Value 
        {
            get
            {
                return _value;
            }
            set
            {
                // The check compares the requested value before clamping, so a value above Maximum
                // while Value already equals Maximum still stores Maximum and raises both events.
                if (_value != value)
                {
                    // Clamps into the range: with Minimum 0 and Maximum 100, 150 is stored as 100,
                    // -3 as 0, and 42.5 as is.
                    if (value <= this._maximum)
                    {
                        if (value >= this._minimum)
                        {
                            _value = value;
                        }
                        else
                        {
                            _value = this._minimum;
                        }
                    }
                    else
                    {
                        _value = this._maximum;
                    }
                    base.OnPropertyChanged("Value");
                    base.OnPropertyChanged("ItemValue");
                }
            }
        }

        /// <summary>
        /// Increments the progress by one step, starting over from the minimum when the maximum is reached.
        /// </summary>
        public void Increment(string status = null)
        {
            this.IsInProgress = true;

            // Starts over at the top: with Minimum 0 and Maximum 100, a Value of 100 becomes 0 and
            // then 1.
            if(Value == Maximum)
            {
                Value = Minimum;
            }
            Value += 1;

            if (status != null)
            {
                // The status is looked up as a resource code with the "UICode_" prefix.
                Status = ResourceStrings.GetCode("UICode_", status);
            }
        }

        public void Stop()
        {
            this.IsInProgress = false;
            Value = Minimum;
            Status = string.Empty;
        }

        #region Constructors
        public ProgressViewModel()
        {
            // Sets the field directly, so no Status change event is raised during construction.
            this._status = ResourceStrings.GetCode("UICode_", "Initializing...");
        }
        #endregion
    }
}
