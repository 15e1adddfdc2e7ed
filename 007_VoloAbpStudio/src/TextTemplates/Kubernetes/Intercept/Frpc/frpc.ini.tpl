[common]
server_addr = {{ model.interception_service_name }}
server_port = 7000

[{{ model.service_name }}]
type = tcp
local_ip = 127.0.0.1
local_port = {{ model.port }}
remote_port = {{ model.port }}
