namespace settings.transfer
{
    /// <summary>
    /// The state shared by a settings-transfer screen, its options picker and its request handler: IN
    /// holds what they report (projects chosen, rights loading, ready, transfer running, result shown),
    /// OUT what the screen's controls follow, worked out from IN.
    /// </summary>
    public sealed class TransferSettingsScreenContext
    {
        public sealed class Inputs
        {
            public readonly EventedProperty<bool> areProjectsSelected = new EventedProperty<bool>(false);
            public readonly EventedProperty<bool> isRightsLoadMessageVisible = new EventedProperty<bool>(false);
            public readonly EventedProperty<bool> isReadyForTransfer = new EventedProperty<bool>(false);
            public readonly EventedProperty<bool> isTransferInProgress = new EventedProperty<bool>(false);
            public readonly EventedProperty<bool> isResultMessageVisible = new EventedProperty<bool>(false);
        }

        public sealed class Outputs
        {
            /// <summary>The options show once projects are chosen, until the result is shown.</summary>
            public readonly IGetEventedProperty<bool> optionsVisible;
            /// <summary>Options and projects can be changed while no rights load and no transfer runs.</summary>
            public readonly IGetEventedProperty<bool> optionsInteractable;
            public readonly IGetEventedProperty<bool> projectsInteractable;
            public readonly IGetEventedProperty<bool> actionButtonVisible;
            /// <summary>The transfer can start when the picker is ready and nothing else runs.</summary>
            public readonly IGetEventedProperty<bool> actionButtonInteractable;
            public readonly IGetEventedProperty<bool> closeButtonInteractable;

            public Outputs(Inputs input)
            {
                var notRunning = new PropertyNot(input.isTransferInProgress);
                var notLoading = new PropertyNot(input.isRightsLoadMessageVisible);
                var notResult = new PropertyNot(input.isResultMessageVisible);
                optionsVisible = new AllTrueProps(input.areProjectsSelected, notResult);
                optionsInteractable = new AllTrueProps(notRunning, notLoading);
                projectsInteractable = new AllTrueProps(notRunning, notLoading);
                actionButtonVisible = notResult;
                actionButtonInteractable = new AllTrueProps(input.areProjectsSelected, input.isReadyForTransfer, notRunning, notLoading);
                closeButtonInteractable = notRunning;
            }
        }

        public readonly Inputs IN = new Inputs();
        public readonly Outputs OUT;

        public TransferSettingsScreenContext()
        {
            OUT = new Outputs(IN);
        }
    }
}
