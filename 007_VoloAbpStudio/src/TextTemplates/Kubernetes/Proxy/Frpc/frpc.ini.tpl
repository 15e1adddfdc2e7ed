[common]
server_addr = abp-studio-proxy
server_port = 7000
