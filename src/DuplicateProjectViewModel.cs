/*
 * Backs a dialog shown when a project being imported matches one already in the recent projects
 * history, so the user can choose what to do. The constructor offers two options, chosen by
 * whether the match has the same path, and starts on DoNothing. The choice is held in Solution;
 * one boolean per option mirrors it for radio buttons. The introduction and explanation texts are
 * derived from the path flag and the current choice.
 */
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class DuplicateProjectViewModel : ViewModelBase
    {
        #region Private fields

        /// <summary>
        /// Fixed at construction; decides both the offered options and the introduction text.
        /// </summary>
        private readonly bool fromSamePath;
        private DuplicateProjectSolution solution;
        /// <summary>
        /// Starts empty and is replaced in the constructor.
        /// </summary>
        private List<DuplicateProjectSolution> availableSolutions = new List<DuplicateProjectSolution>();

        #endregion

        #region Constructor

        /// <summary>
        /// Duplicate project view model ctor
        /// </summary>
        public DuplicateProjectViewModel(bool fromSamePath)
        {
            this.fromSamePath = fromSamePath;
            // Same path: the user can cancel or simply load the project.
            if (fromSamePath)
            {
                AvailableSolutions = new List<DuplicateProjectSolution>()
                                         {
                                             DuplicateProjectSolution.DoNothing,
                                             DuplicateProjectSolution.LoadNormally
                                         };
            }
            else
            {
                // Different path: the user can cancel or point the existing history entry at the
                // new location.
                AvailableSolutions = new List<DuplicateProjectSolution>()
                                         {
                                             DuplicateProjectSolution.DoNothing,
                                             DuplicateProjectSolution.UpdateHistory
                                         };
            }
            // Every dialog starts with cancelling selected, so confirming without a choice imports
            // nothing.
            Solution = DuplicateProjectSolution.DoNothing;
        }

        #endregion


        #region Properties

        public DuplicateProjectSolution Solution
        {
            get { return solution; }
            set
            {
                if (solution != value)
                {
                    // The option flags and the explanation are derived from the choice, so they
                    // are announced along with it.
                    solution = value;
                    OnPropertyChanged("Solution");
                    OnPropertyChanged("DoNothing");
                    OnPropertyChanged("LoadNormally");
                    OnPropertyChanged("UpdateHistory");
                    OnPropertyChanged("ImportAsNew");
                    OnPropertyChanged("SolutionExplanation");
                }
            }
        }

        /// <summary>
        /// The options shown to the user, filled by the constructor.
        /// </summary>
        public List<DuplicateProjectSolution> AvailableSolutions
        {
            get { return availableSolutions; }
            set
            {
                // There is no equality check, so every assignment raises the notification, even
                // when the same list is assigned.
                availableSolutions = value;
                OnPropertyChanged("AvailableSolutions");
            }
        }

        public bool DoNothing
        {
            get { return Solution == DuplicateProjectSolution.DoNothing; }
            // Setting any of these flags to true selects that option; a false value, written when the
            // radio group unchecks the option, leaves the choice as it is.
            set { if (value) Solution = DuplicateProjectSolution.DoNothing; }
        }

        public bool LoadNormally
        {
            get { return Solution == DuplicateProjectSolution.LoadNormally; }
            set { if (value) Solution = DuplicateProjectSolution.LoadNormally; }
        }

        public bool ImportCopy
        {
            get { return Solution == DuplicateProjectSolution.ImportCopy; }
            set { if (value) Solution = DuplicateProjectSolution.ImportCopy; }
        }

        public bool UpdateHistory
        {
            get { return Solution == DuplicateProjectSolution.UpdateHistory; }
            set { if (value) Solution = DuplicateProjectSolution.UpdateHistory; }
        }

        public bool ImportAsNew
        {
            get { return Solution == DuplicateProjectSolution.ImportAsNew; }
            set { if (value) Solution = DuplicateProjectSolution.ImportAsNew; }
        }

        public string Introduction
        {
            get
            {
                // The text depends only on the path flag, which never changes, so no notification
                // is raised for it.
                if (fromSamePath)
                {
                    return
                        "The same project with the same path is present in recent projects history. You may clicked 'Import' button by mistake or forgot that the project has already been imported. What would you like to do?";
                }
                return
                    "The same project but from different location is present in the history. This might be a result of copying/moving the project to another location or e.g. shared disc having different assignment. What would you like to do?";
            }
        }

        public string SolutionExplanation
        {
            get
            {
                // One text per option; None and any value not listed give an empty string.
                switch (Solution)
                {
                    case DuplicateProjectSolution.None:
                        return string.Empty;
                    case DuplicateProjectSolution.DoNothing:
                        return "Cancels import. No project will be imported and current project will remain open in MAPS.";
                    case DuplicateProjectSolution.LoadNormally:
                        return "Just loads selected project. Nothing will be imported.";
                    case DuplicateProjectSolution.ImportCopy:
                        return
                            "Selected project will be cloned and the copy will be imported as a new project. Original project will remain untouched.";
                    case DuplicateProjectSolution.UpdateHistory:
                        return
                            "Existing entry in the history will be updated with selected location of the project. Old copy of the project (if still exists) will not be accessible after this action.";
                    case DuplicateProjectSolution.ImportAsNew:
                        return
                            "Selected project will be imported with new name. Old project will stay in the history and will be normally accessible.";
                    default:
                        return string.Empty;
                }
            }
        }

        #endregion
    }
}
