/*
 * Shows a list of calibrations and reports the user's choice to subscribers through
 * CalibrationSelected, then closes itself. The constructor fills the bindable collection from the
 * supplied list and connects the select command to SelectCalibration. Picking a calibration stores
 * it, raises the event with it and closes. CloseCommand raises the event with null, so a handler
 * can tell a dismissal from a choice.
 */
using Caliburn.Micro;
using torvebex.Models;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Windows.Input;

namespace torvebex.ViewModels
{
    public class CalibrationEventArgs : EventArgs
    {
        public Calibration SelectedCalibration { get; }

        public CalibrationEventArgs(Calibration calibration)
        {
            SelectedCalibration = calibration;
        }
    }
    public class CalibrationPopupViewModel : Screen
    {
        public event EventHandler<CalibrationEventArgs> CalibrationSelected;

        private BindableCollection<Calibration> _calibrations;
        public BindableCollection<Calibration> Calibrations
        {
            get => _calibrations;
            set
            {
                _calibrations = value;
                NotifyOfPropertyChange(() => Calibrations);
            }
        }

        private Calibration _selectedCalibration;
        public Calibration SelectedCalibration
        {
            get => _selectedCalibration;
            set
            {
                _selectedCalibration = value;
                NotifyOfPropertyChange(() => SelectedCalibration);
            }
        }

        public ICommand SelectCalibrationCommand { get; }

        public CalibrationPopupViewModel(List<Calibration> calibrations)
        {
            // The list's items are copied into a new collection, so later changes to the caller's
            // list do not reach the view.
            Calibrations = new BindableCollection<Calibration>(calibrations);
            SelectCalibrationCommand = new RelayCommand<Calibration>(SelectCalibration);
        }

        public void CloseCommand()
        {
            CalibrationSelected?.Invoke(this, new CalibrationEventArgs(null));
            TryCloseAsync();
        }

        private void SelectCalibration(Calibration param)
        {
            // A null parameter is ignored, and the popup stays open.
            if (param != null)
            {
                SelectedCalibration = param;
                CalibrationSelected?.Invoke(this, new CalibrationEventArgs(param));

                TryCloseAsync();
            }
        }

    }
}
