apiVersion: v1
kind: ConfigMap
metadata:
  name: abp-studio-proxy-frps-ini
  namespace: {{ model.service_namespace }}
data:
  frps.ini: |
    [common]
    bind_port = {{ "{{" }} .Values.bindPort {{ "}}" }}
