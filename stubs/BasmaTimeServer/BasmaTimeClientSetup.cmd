@rem Stand-in installer served by the stand-in BasmaTime server: it installs nothing and ends with success.
@echo Installateur BasmaTime Client (serveur de remplacement) : rien a installer.
@exit /b 0
