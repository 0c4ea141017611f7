@echo off
rem ELVAZO-Print Station: copies the files that stand beside this script into the install folder.
set "TARGET=%ProgramFiles%\ELVAZO-Print"
if not exist "%TARGET%" mkdir "%TARGET%"
xcopy "%~dp0*" "%TARGET%\" /E /I /Y
echo ELVAZO-Print Station installed in %TARGET%
