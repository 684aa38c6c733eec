; decoder.asm - music stream decoder for demo.asm.
; em_get delivers one 11-byte AY frame into `registers` per call: it unpacks the LZ stream
; (flag byte, then up to 8 items: bit set = literal byte, bit clear = 2-byte match
; (distance-1)<<4|(length-3), low byte first) through a 4 KB history ring, then applies the
; frame delta (11-bit mask, low byte first, then the changed registers in order).
; em_source points into the music window; when it leaves the window the next bank is paged in.
; The caller pages in em_bank before calling em_get. em_reset starts a new packed part.
; Uses AF, BC, DE, HL.

RING equ #8000                  ; 4 KB history ring, 4 KB aligned, outside the music window

em_get:
 call lz_byte
 ld e,a
 call lz_byte
 ld d,a                         ; de = register mask
 ld hl,registers
 ld b,11
.reg:
 srl d
 rr e
 jr nc,.keep
 call lz_byte
 ld (hl),a
.keep:
 inc hl
 djnz .reg
 ret

em_reset:
 xor a
 ld (lz_len),a
 ld (lz_items),a
 ret

; next unpacked byte in A; keeps BC, DE, HL
lz_byte:
 push bc
 push de
 push hl
 ld a,(lz_len)
 or a
 jr nz,.copy
 ld a,(lz_items)
 or a
 jr nz,.item
 call em_read                   ; new flag byte
 ld (lz_flags),a
 ld a,8
.item:
 dec a
 ld (lz_items),a
 ld a,(lz_flags)
 srl a
 ld (lz_flags),a
 jr nc,.match
 call em_read                   ; literal
 jr .store
.match:
 call em_read
 ld e,a
 call em_read
 ld d,a
 ld a,e
 and #0f
 add a,3
 ld (lz_len),a
 srl d
 rr e
 srl d
 rr e
 srl d
 rr e
 srl d
 rr e                           ; de = distance-1
 ld hl,(lz_dst)
 scf
 sbc hl,de                      ; hl = hist-distance
 ld a,h
 and #0f
 or RING/256
 ld h,a
 ld (lz_src),hl
.copy:
 ld hl,lz_len
 dec (hl)
 ld hl,(lz_src)
 ld c,(hl)
 inc hl
 ld a,h
 and #0f
 or RING/256
 ld h,a
 ld (lz_src),hl
 ld a,c
.store:
 ld hl,(lz_dst)
 ld (hl),a
 inc hl
 ld c,a
 ld a,h
 and #0f
 or RING/256
 ld h,a
 ld (lz_dst),hl
 ld a,c
 pop hl
 pop de
 pop bc
 ret

; next packed byte in A; keeps DE
em_read:
 ld hl,(em_source)
 ld a,(hl)
 inc hl
 push af
 ld a,h
 cp #80
 jr nz,.same
 ld hl,#4000
 ld a,(em_bank)
 inc a
 ld (em_bank),a
 ld b,#7f
 ld c,a
 out (c),c
.same:
 ld (em_source),hl
 pop af
 ret

em_source: dw 0                 ; read pointer in the music window
em_bank: db 0                   ; bank paged in the music window
lz_dst: dw RING                 ; history ring write pointer
lz_src: dw RING                 ; match copy pointer
lz_len: db 0                    ; match bytes left
lz_items: db 0                  ; items left in the flag group
lz_flags: db 0                  ; flag bits left
registers: ds 11                ; AY registers 0-10 of the current frame
