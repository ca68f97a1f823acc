// The VR GUI is ui.VRGUI (Markers2 names it so); the other files name it bare.
global using VRGUI = ui.VRGUI;
