@echo off
rem Started by DriverManager (UpdateService.LaunchUpdater) with: "installDir" "bundleDir" pid
rem Waits for that process to exit, copies the unpacked bundle over the install folder, restarts it.
if "%~3"=="" exit /b 1
:wait
tasklist /FI "PID eq %~3" /NH 2>nul | find "%~3" >nul
if errorlevel 1 goto install
timeout /t 1 /nobreak >nul
goto wait
:install
rem One block: cmd reads it whole before xcopy may replace this file with the bundle's copy.
(
    xcopy "%~2" "%~1" /E /I /Y /Q >nul
    start "" "%~1\DriverManager.exe"
    exit /b 0
)
