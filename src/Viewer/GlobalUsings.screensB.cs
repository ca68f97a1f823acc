// 016's sorting panel names the sorting row view bare (MarkerSortingFilter) and as ui6.ToggleStrokeButton
// (SortingOptionsPickerFactory): one type.
global using ToggleStrokeButton = ui6.ToggleStrokeButton;
// The iGUI presenter list builder is named bare by the popups (ElevateToRFIPopup, MessagesQueueView) and as
// ui6.CustomHeightListBuilderIGUI by IssueFiltersPanel.
global using CustomHeightListBuilderIGUI = ui6.CustomHeightListBuilderIGUI;
