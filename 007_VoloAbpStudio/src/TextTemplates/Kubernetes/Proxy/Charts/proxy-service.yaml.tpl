apiVersion: v1
kind: Service
metadata:
  name: abp-studio-proxy
  namespace: {{ model.service_namespace }}
spec:
  selector:
    app: abp-studio-proxy
  ports:
    - name: frp
      port: {{ "{{" }} .Values.bindPort {{ "}}" }}
