image: snowdreamtech/frps:0.51.3
bindPort: 7000
