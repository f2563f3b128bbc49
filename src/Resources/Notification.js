function button_click(name) {
    window.external.notify(JSON.stringify({ event: name.toLowerCase(), id: '{{id}}', version: '{{version}}', device: '{{DeviceGuid}}' }));
}
