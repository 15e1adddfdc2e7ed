apiVersion: v1
kind: ConfigMap
metadata:
  name: {{ model.interception_service_name }}-frps-ini
  namespace: {{ model.service_namespace }}
data:
  frps.ini: |
    [common]
    bind_port = {{ "{{" }} .Values.bindPort {{ "}}" }}
