/*
 * Carries the outcome of a licence operation to its handlers: the stage or result reached, the
 * library's status code, a message and the affected licence view models, which every constructor
 * delivers as a list.
 */
using System;
using System.Collections.Generic;
using Tekla.Technology.Licenses.LicenseBorrowTool.ViewModel;

namespace Tekla.Technology.Licenses.Model
{
    /// <summary>
    /// Tells what a licence operation did, with the library's status code, its message and the
    /// licences that it concerns.
    /// </summary>
    public class LicenseBorrowEventArgs : EventArgs
    {
        public enum ActionType
        {
            InitializationOk,
            InitializationError,
            Borrowing,
            Borrowed,
            Returning,
            Returned,
            ReadDone,
            Error,
            Timeout
        }

        public ActionType Type { get; private set; }
        public int Status { get; private set; }
        public string Message { get; private set; }
        public List<LicenseViewModel> Licenses { get; private set; }

        /// <summary>
        /// With no licences given, Licenses is a new empty list, so handlers can enumerate it
        /// without a null check.
        /// </summary>
        public LicenseBorrowEventArgs(ActionType type, int status, string message)
            : this(type, status, message, new List<LicenseViewModel>())
        {
        }

        /// <summary>
        /// Keeps the caller's list itself, not a copy, so later changes to that list show here.
        /// </summary>
        public LicenseBorrowEventArgs(ActionType type, int status, string message, List<LicenseViewModel> licenses)
        {
            Type = type;
            Status = status;
            Message = message;
            Licenses = licenses;
        }

        /// <summary>
        /// Wraps one licence in a one-element list; a null license gives a list that holds null.
        /// </summary>
        public LicenseBorrowEventArgs(ActionType type, int status, string message, LicenseViewModel license)
            : this(type, status, message, new List<LicenseViewModel> { license })
        {
        }
    }
}
