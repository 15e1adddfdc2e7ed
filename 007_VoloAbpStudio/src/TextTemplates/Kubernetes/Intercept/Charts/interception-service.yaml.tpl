apiVersion: v1
kind: Service
metadata:
  name: {{ model.interception_service_name }}
  namespace: {{ model.service_namespace }}
spec:
  selector:
    app: {{ model.interception_service_name }}
  ports:
    - name: frp
      port: {{ "{{" }} .Values.bindPort {{ "}}" }}
