apiVersion: v2
name: abp-studio-proxy
version: 1.0.0
appVersion: "0.51.3"
