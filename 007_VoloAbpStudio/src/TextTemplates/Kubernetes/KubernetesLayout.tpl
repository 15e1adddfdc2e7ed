$ErrorActionPreference = "Stop"
$PSNativeCommandUseErrorActionPreference = $true
$Context = "{{ layout.context }}"
{{ content }}
