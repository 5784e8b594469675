#!/usr/bin/env python3
"""Make a sample .lix package (a zip; one <instr> entry per target, named target<N>.felix).

Example: make_lix.py /tmp/app.lix --hwid 4660 --desc "App 1.0" --targets 3 --preserve 1F00:100 --bootloader
"""
import argparse, os, zipfile
from xml.sax.saxutils import quoteattr


def hex_image(data, addr):
    """Intel HEX text: 16-byte data records (with type 04 base records) and the end record."""
    lines, base = [], None
    for off in range(0, len(data), 16):
        a = addr + off
        if a >> 16 != base:
            base = a >> 16
            lines.append(record(2, 0, 4, base.to_bytes(2, 'big')))
        lines.append(record(2, a & 0xFFFF, 0, data[off:off + 16]))
    return '\r\n'.join(lines + [':00000001FF']) + '\r\n'


def record(alen, a, rtype, data):
    rec = bytes([len(data)]) + a.to_bytes(alen, 'big') + bytes([rtype]) + bytes(data)
    return ':' + (rec + bytes([-sum(rec) & 0xFF])).hex().upper()


def mot_image(data, addr):
    """S-record text: S0 header, S3 data records of 16 bytes, S7 end."""
    def srec(t, a, payload, alen):
        rec = bytes([alen + len(payload) + 1]) + a.to_bytes(alen, 'big') + bytes(payload)
        return 'S%d' % t + (rec + bytes([~sum(rec) & 0xFF])).hex().upper()
    lines = [srec(0, 0, b'image', 2)]
    lines += [srec(3, addr + o, data[o:o + 16], 4) for o in range(0, len(data), 16)]
    return '\r\n'.join(lines + [srec(7, 0, b'', 4)]) + '\r\n'


def main():
    p = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    p.add_argument('output', help='the .lix file to write')
    p.add_argument('--hwid', help='hardware id (decimal), <hardware id>')
    p.add_argument('--hwdataversion', help='hardware id data version (decimal)')
    p.add_argument('--desc', default='Sample application 1.0', help='file description of target 1 (<filedesc txt>)')
    p.add_argument('--devdesc', default='Sample device', help='device description (<devdesc txt>)')
    p.add_argument('--hwtype', default='M,J,H,Q', help='HWtype letters of targets 1..N, comma separated')
    p.add_argument('--targets', type=int, default=1, help='number of targets (the tool takes at most 3)')
    p.add_argument('--image', help='main image file (.hex or .mot); else one is generated')
    p.add_argument('--mot', action='store_true', help='generate the image as .mot instead of .hex')
    p.add_argument('--addr', default='0', help='generated image start address (hex)')
    p.add_argument('--size', type=int, default=1024, help='generated image size in bytes')
    p.add_argument('--preserve', action='append', default=[], metavar='ADDR:LEN', help='preservation area (hex), repeatable')
    p.add_argument('--bootloader', nargs='?', const='', metavar='FILE', help='add a bootloader image (generated when no FILE)')
    p.add_argument('--ib30comp', help='PB compatibility level the package needs (Ib30Comp)')
    p.add_argument('--min-tool-version', help='oldest tool version that may open it (MinToolVersion, maj.min)')
    p.add_argument('--bad-crc', action='store_true', help='damage target 1 after its CRC was written')
    a = p.parse_args()

    files = {}
    if a.image:
        image_name = os.path.basename(a.image)
        files[image_name] = open(a.image, 'rb').read()
    else:
        data = bytes((i * 7 + 3) & 0xFF for i in range(a.size))
        image_name = 'app.mot' if a.mot else 'app.hex'
        text = (mot_image if a.mot else hex_image)(data, int(a.addr, 16))
        files[image_name] = text.encode('ascii')
    boot_name = None
    if a.bootloader is not None:
        boot_name = os.path.basename(a.bootloader) if a.bootloader else 'boot.hex'
        files[boot_name] = open(a.bootloader, 'rb').read() if a.bootloader else \
            hex_image(bytes(range(256)), 0).encode('ascii')

    types = a.hwtype.split(',')
    for i in range(a.targets):
        attrs = "HWtype=%s" % quoteattr(types[i % len(types)])
        if a.ib30comp:
            attrs += " Ib30Comp=%s" % quoteattr(a.ib30comp)
        if a.min_tool_version:
            attrs += " MinToolVersion=%s" % quoteattr(a.min_tool_version)
        desc = a.desc if i == 0 else '%s (target %d)' % (a.desc, i + 1)
        x = ['<instr %s>' % attrs,
             '  <filedesc txt=%s/>' % quoteattr(desc),
             '  <devdesc txt=%s/>' % quoteattr(a.devdesc)]
        if boot_name:
            x.append('  <bootloaderdesc txt=%s/>' % quoteattr(boot_name))
        x.append('  <hex file=%s/>' % quoteattr(image_name))
        hw = ''.join(' %s=%s' % (k, quoteattr(v)) for k, v in (('id', a.hwid), ('id_data_version', a.hwdataversion)) if v)
        if hw:
            x.append('  <hardware%s/>' % hw)
        x.append("  <erase type='all'/>")
        for area in a.preserve:
            addr, length = area.split(':')
            x.append('  <preserve addr=%s len=%s/>' % (quoteattr(addr), quoteattr(length)))
        x.append('</instr>')
        files['target%d.felix' % (i + 1)] = ('\n'.join(x) + '\n').encode('ascii')

    with zipfile.ZipFile(a.output, 'w', zipfile.ZIP_DEFLATED) as z:
        for name, content in files.items():
            z.writestr(zipfile.ZipInfo(name), content, zipfile.ZIP_STORED if a.bad_crc and name == 'target1.felix' else zipfile.ZIP_DEFLATED)
    if a.bad_crc:
        with zipfile.ZipFile(a.output) as z:
            info = z.getinfo('target1.felix')
        with open(a.output, 'r+b') as f:
            f.seek(info.header_offset + 26)
            name_len, extra_len = (int.from_bytes(f.read(2), 'little') for _ in range(2))
            f.seek(info.header_offset + 30 + name_len + extra_len + 1)
            f.write(b'X')  # one byte of the stored text changes; both CRC fields stay as they were
    print(a.output)


if __name__ == '__main__':
    main()
