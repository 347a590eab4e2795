@echo off
rem Run by the "Setup UI Images" shortcut from the mod folder: installs the project named by the first argument.
"%~dp0Gideon.exe" --user --project %1
