// 016's sorting panel names the sorting row view bare (MarkerSortingFilter) and as ui6.ToggleStrokeButton
// (SortingOptionsPickerFactory): one type.
global using ToggleStrokeButton = ui6.ToggleStrokeButton;
